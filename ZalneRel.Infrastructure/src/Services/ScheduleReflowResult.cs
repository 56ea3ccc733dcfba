namespace ZalneRel.Infrastructure.Services
{
    /// <summary>
    /// Result object for manual term reflow operations.
    /// 
    /// This keeps the UI informed about:
    /// - whether the reflow succeeded
    /// - how many schedule entries were changed
    /// - a human-friendly summary message
    /// </summary>
    public sealed class ScheduleReflowResult
    {
        #region Core Properties

        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// This stays 0 unless the producer sets it, so a failed result normally reports no
        /// changes.
        /// </summary>
        public int ChangedEntriesCount { get; set; }

        #endregion
    }
}
