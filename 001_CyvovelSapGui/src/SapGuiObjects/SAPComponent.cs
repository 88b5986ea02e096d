using System;
using NLog;
using Cyvovel.Infra.IoC;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;

// ReSharper disable PossibleNullReferenceException
// ReSharper disable EmptyGeneralCatchClause
// ReSharper disable AssignNullToNotNullAttribute
// ReSharper disable ConvertIfStatementToReturnStatement

namespace Cyvovel.SapGui.SapGuiObjects
{
    public class SAPComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly SapGuiHandler _sapGuiHandler;

        /// <summary>
        /// Per-thread slot so a type set before constructing a component on one thread never leaks
        /// into a construction on another.
        /// </summary>
        [ThreadStatic]
        internal static string _cachedComponentType;

        public bool ContainerType { get; }
        public string Id { get; }
        public string Name { get; }
        public SAPComponent Parent { get; }
        public string Type { get; }
        public string ControlVisualDesc { get; set; }
        public string ComponentValue { get; set; }
        public string SubType { get; set; } = "";
        public string ParentId { get; set; } = "";
        public bool IsOtherDescription { get; set; }

        public SAPComponent(GuiComponent guiComponent, bool initParent = true, string componentType = null)
        {
            _sapGuiHandler = IocContainer.Resolve<SapGuiHandler>();
            // The type cached on this thread is taken and cleared before anything is read, so it
            // applies to this construction only, even when the component is null or a read throws.
            var cachedComponentType = _cachedComponentType;
            _cachedComponentType = null;
            try
            {
                if (guiComponent != null)
                {
                    Id = guiComponent.Id;
                    Name = guiComponent.Name;
                    // An explicit componentType wins, then the type cached on this thread, then
                    // the COM Type.
                    Type = componentType ?? cachedComponentType ?? guiComponent.Type.Trim();
                    ContainerType = guiComponent.ContainerType;
                    ParentId = guiComponent.Parent?.id ?? "";

                    // Parents are wrapped only for table controls, shells, container shells and
                    // simple containers; any other parent leaves Parent null. A component whose
                    // Type equals its parent's type is not given that parent.
                    if (initParent)
                    {
                        var parentComponent = (GuiComponent)guiComponent.Parent;
                        if (parentComponent != null)
                        {
                            var pType = parentComponent.Type;
                            if (pType == "GuiTableControl" && Type != "GuiTableControl")
                            {
                                var guiTableControl = guiComponent.Parent as GuiTableControl;
                                // Table-control parents come from the handler rather than a new
                                // wrapper, so children of one table can share one object.
                                Parent = _sapGuiHandler.GetOrCreateTableControl(guiTableControl);
                            }
                            else if (pType == "GuiShell" && Type != "GuiShell")
                            {
                                var guiShell = guiComponent.Parent as GuiShell;
                                Parent = new SapShell(guiShell, pType);
                            }
                            else if (pType == "GuiContainerShell" && Type != "GuiContainerShell")
                            {
                                var guiContainerShell = guiComponent.Parent as GuiContainerShell;
                                Parent = new SAPContainerShell(guiContainerShell, "GuiContainerShell");
                            }
                            else if (pType == "GuiSimpleContainer" && Type != "GuiSimpleContainer")
                            {
                                var guiSimpleContainer = guiComponent.Parent as GuiSimpleContainer;
                                bool indexed = false;
                                // An Id ending in "]" marks an indexed child, and the parent
                                // container is built with that flag.
                                if (guiComponent.Id.EndsWith("]"))
                                {
                                    indexed = true;
                                }
                                Parent = new SAPSimpleContainer(guiSimpleContainer, indexed, pType);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, "SAPComponent ctor failed " + e.Message);
            }
        }

    }
}
