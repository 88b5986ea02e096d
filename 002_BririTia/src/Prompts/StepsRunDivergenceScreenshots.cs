using BririTia.Models;
using System.Collections.Generic;
using System.Linq;
using BririTia.Helpers.Localization;

namespace BririTia.Prompts
{
    /// <summary>
    /// Base64 or S3Uri may be null, but AddIfPresent never adds an entry with both missing.
    /// </summary>
    public record LabeledScreenshot(string Label, string? Base64, string? S3Uri);

    /// <summary>
    /// Collects the case-specific screenshots that accompany the StepsRunDivergence request as
    /// labelled multimodal parts (original/current/successful/failed runs).
    /// </summary>
    public static class StepsRunDivergenceScreenshots
    {
        /// <summary>
        /// Every file part is declared as JPEG, whatever the stored image actually is.
        /// </summary>
        private const string ScreenshotMimeType = "image/jpeg";

        /// <summary>Gathers every case-specific screenshot attached to the failure data.</summary>
        public static List<LabeledScreenshot> Collect(FailureDataForAIAnalysis failureData)
        {
            // Screenshots are gathered in a fixed order: original recording, current run, last
            // successful runs, then the failed step. Each label says which group it belongs to.
            var screenshots = new List<LabeledScreenshot>();
            // A blank root makes ToS3Uri return null, so those screenshots fall back to base64 or
            // are skipped.
            var root = failureData.ScreenshotsS3Root;

            foreach (var originalStep in failureData.OriginalRecordedSteps ?? new List<OriginalRecordedStepData>())
            {
                AddIfPresent(screenshots,
                    $"[ORIGINAL RECORDING] Screenshot for step {originalStep.StepNumber}: {originalStep.DisplayText}",
                    originalStep.RecordingScreenshot, ToS3Uri(root, originalStep.RecordingScreenshotS3Path));
            }

            foreach (var currentStep in failureData.CurrentRunSteps ?? new List<CurrentRunStepData>())
            {
                AddIfPresent(screenshots,
                    $"[CURRENT RUN] Screenshot for step {currentStep.StepNumber}",
                    currentStep.CurrentRunScreenshot, ToS3Uri(root, currentStep.CurrentRunScreenshotS3Path));
            }

            // Last successful runs already carry a full URI, so it is only normalized and not
            // joined with the root.
            foreach (var successStep in failureData.LastSuccessfulRuns ?? new List<LastSuccessfulRunStepData>())
            {
                AddIfPresent(screenshots,
                    $"[LAST SUCCESSFUL RUN - {successStep.LastSuccessfulRunOrigin}] Screenshot for step {successStep.StepNumber}",
                    successStep.LastSuccessfulRunScreenshot, NullIfEmpty(successStep.LastSuccessfulRunScreenshotS3Uri));
            }

            // Failed run screenshot
            AddIfPresent(screenshots,
                $"[FAILED RUN] Screenshot for step {failureData.FailedStepNumber}: {failureData.FailedStepDisplayText}",
                failureData.FailedStepCurrentRunScreenshot,
                ToS3Uri(root, failureData.FailedStepCurrentRunScreenshotS3Path));

            return screenshots;
        }

        /// <summary>
        /// Adds each screenshot as a label text part followed by its image part. Prefers an S3 file
        /// reference (the API composer turns it into a servable URL) and falls back to embedding the
        /// base64 for backward compatibility.
        /// </summary>
        public static void AddTo(AiStructuredRequest request, IEnumerable<LabeledScreenshot> screenshots)
        {
            // OrderBy is stable and false sorts before true, so base64 screenshots come first and
            // S3 ones after, each group keeping its collected order.
            foreach (var screenshot in screenshots.OrderBy(s => s.S3Uri is not null))
            {
                // The label goes in just before its image so the model can pair each image with
                // its caption.
                request.UserMessages.Add(AiMessageContent.Text(screenshot.Label));
                request.UserMessages.Add(screenshot.S3Uri is not null
                    ? AiMessageContent.File(screenshot.S3Uri, string.Empty, ScreenshotMimeType, screenshot.S3Uri)
                    : AiMessageContent.Screenshot(screenshot.Base64));
            }
        }

        /// <summary>Joins the screenshots bucket root URL with a relative S3 key; null when either is missing.</summary>
        public static string? ToS3Uri(string? s3Root, string? s3Path)
        {
            // Both parts are required, and whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(s3Root) || string.IsNullOrWhiteSpace(s3Path)) return null;
            return s3Root.TrimEnd('/') + "/" + s3Path.TrimStart('/');
        }

        private static void AddIfPresent(List<LabeledScreenshot> screenshots, string label, string? base64, string? s3Uri)
        {
            var normalizedBase64 = NullIfEmpty(base64);
            // An entry is skipped only when the image is blank and there is no S3 URI.
            if (normalizedBase64 is not null || s3Uri is not null)
                screenshots.Add(new LabeledScreenshot(label, normalizedBase64, s3Uri));
        }

        /// <summary>
        /// Whitespace-only values also become null, not just empty ones.
        /// </summary>
        private static string? NullIfEmpty(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
