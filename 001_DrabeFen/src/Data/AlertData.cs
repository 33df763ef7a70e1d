/*
 * Carries the title, message and cancel-button text of an alert. The three values are fixed at
 * construction, and CreateCopy returns a new object holding the same strings.
 */
namespace DrabeFen.Data
{
    public class AlertData
    {
        public string title { get; }
        public string message { get; }
        public string cancel { get; }

        public AlertData(string title, string message, string cancel)
        {
            this.title = title;
            this.message = message;
            this.cancel = cancel;
        }

        /// <summary>
        /// Copies the current AlertData
        /// </summary>
        /// <returns>A new AlertData with the same data</returns>
        public AlertData CreateCopy()
        {
            return new AlertData(title, message, cancel);
        }
    }
}
