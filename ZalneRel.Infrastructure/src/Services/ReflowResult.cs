/*
 * Holds the outcome of a schedule reflow as a success flag and a message, normally built through
 * the Ok and Fail factories.
 */
namespace ZalneRel.Infrastructure.Services
{
    /// <summary>
    /// Result model for larger schedule reflow operations.
    /// </summary>
    public class ReflowResult
    {
        #region Core Properties

        public bool Success { get; set; }

        /// <summary>
        /// Starts empty rather than null for instances made directly with new.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Falls back to a fixed success message when none is given; Fail always requires one.
        /// </summary>
        public static ReflowResult Ok(string message = "Reflow completed successfully.")
        {
            return new ReflowResult
            {
                Success = true,
                Message = message
            };
        }

        public static ReflowResult Fail(string message)
        {
            return new ReflowResult
            {
                Success = false,
                Message = message
            };
        }
        #endregion
    }
}
