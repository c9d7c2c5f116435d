using System;

namespace GarlaVia.Mobile
{
    public class ProgressState
    {
        public ProgressState()
        {
        }

        public string Key { get; set; }
        public int Percentage { get; set; }
        public string State { get; set; }
    }

    public static class ProgressExtensions
    {
        /// <summary>
        /// Displays progress on native code method calls.
        /// </summary>
        /// <param name="key">State unique key.</param>
        /// <param name="percentage">State completion percentage.</param>
        /// <param name="state">An optional text to describe the state.</param>
        public static void Report(this IProgress<ProgressState> progress, string key, int percentage, string state = null)
        {
            // Every call allocates a new ProgressState, so a handler may keep the instance it
            // receives.
            progress.Report(new ProgressState { Key = key, Percentage = percentage, State = state });
        }
    }
}
