namespace Cyvovel.Infra.Log
{
    /// <summary>
    /// Category of a log line. Every logger call of the engine names one; LoggerExtensions writes
    /// it to the NLog event property "CyvovelContext" so that targets and filters can use it.
    /// </summary>
    public enum LogCyvovelContext
    {
        Undefined,
        ExecClient,
        Plugin,
        Technology,
        Background,
        ExecutionAndUserMessages,
        SapGui,
        guiExecute,
        PlaybackAi,
        ReplayingTest,
        DoNotPrint,
        Recorder,
        User,
        CurrentContext
    }
}
