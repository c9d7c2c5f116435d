/*
 * Reports streaming progress as the fraction done/total; for example, 500 of 1000 gives 0.5, which
 * ToString shows as "50%".
 */
using System;

namespace GarlaVia.Mobile
{
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        public double Progress { get; }

        public FirmwareUpdateProgressEventArgs(int total, int done)
        {
            this.Progress = (double)done / total;
        }

        public override string ToString()
        {
            return string.Format("{0}%", Math.Round(this.Progress * 100));
        }
    }
}
