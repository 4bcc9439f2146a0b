/*
 * Counts down from 30 to 0 once per second on a timer that starts in the constructor, raising
 * change notifications for Delay and for Text, whose message is formatted with the remaining
 * seconds.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace SyreRia.UI.Windows
{
    public class UpdatePendingViewModel : ViewModelBase
    {
        private System.Timers.Timer timer = new System.Timers.Timer();

        public UpdatePendingViewModel()
        {
            timer.AutoReset = true;
            // Start sets Enabled to true, so the timer runs from construction despite this line.
            timer.Enabled = false;
            timer.Interval = 1000; // 1 second
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Start();
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Delay is clamped at 0, where the countdown ends and the timer is released.
            Delay = Math.Max(Delay - 1, 0);
            if (Delay == 0)
                timer.Dispose();
        }

        /// <summary>
        /// Starting at 30, the first tick gives 29 and the thirtieth tick gives 0, about thirty
        /// seconds after construction.
        /// </summary>
        private int delay = 30;
        public int Delay
        {
            get { return delay; }

            set
            {
                if (delay != value)
                {
                    delay = value;
                    RaisePropertyChanged("Delay");
                    // Text is computed from Delay, so both notifications are raised together.
                    RaisePropertyChanged("Text");
                }
            }
        }

        public string Text
        {
            get
            {
                return string.Format(UI.Common.Resources.ApplicationStrings.MsgUpdatePending, Delay);
            }
        }
    }
}
