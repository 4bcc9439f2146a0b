/*
 * Holds progress state for a bound window. Percentage and Description raise a change notification
 * on every assignment, even when the value is unchanged, and Close closes whichever Window is
 * passed as its command parameter.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.Windows.Threading;
using System;
using System.ComponentModel;
using DRARITEC;

namespace SyreRia.UI.Windows
{
    public class ProgressViewModel : ViewModelBase
    {
        /// <summary>
        /// Created on first read of Close and reused.
        /// </summary>
        RelayCommand<Window> close;

        public RelayCommand<Window> Close
        {
            get
            {
                if (close == null)
                {
                    close = new RelayCommand<Window>(OnClose);
                }
                return close;
            }
        }

        public void OnClose(Window window)
        {
            window.Close();
        }

        /// <summary>
        /// Stored exactly as given; nothing limits it to 0 through 100.
        /// </summary>
        private int percentage;
        public int Percentage
        {
            get
            {
                return percentage;
            }
            set
            {
                percentage = value;
                RaisePropertyChanged("Percentage");
            }
        }

        private string description = String.Empty;
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
                RaisePropertyChanged("Description");
            }
        }
    }
}
