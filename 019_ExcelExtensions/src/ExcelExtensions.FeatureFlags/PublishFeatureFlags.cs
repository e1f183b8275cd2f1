using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Feature-flag gate: a range is published by uploading it before its widget is created. Off until the host hands in its flag predicate.
    /// </summary>
    public static class PublishFeatureFlags
    {
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;

        public static bool IsUploadBeforeWidgetEnabled => _isEnabled?.Invoke("publish_upload_before_widget") ?? false;
    }
}
