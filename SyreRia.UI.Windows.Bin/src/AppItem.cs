/*
 * Bindable item models: a base type that raises a change event for Visibility, a separator
 * subclass with no extra state, and an action type with a label, optional child items and a
 * command that runs ExecuteAction.
 */
using System;
using System.ComponentModel;
using GalaSoft.MvvmLight.Command;
using System.Windows;

namespace SyreRia.UI.Windows
{
    public class AppItem : INotifyPropertyChanged
    {
        private Visibility visibility;
        /// <summary>
        /// PropertyChanged is raised only when the value actually changes.
        /// </summary>
        public Visibility Visibility { get { return visibility; } set { if (visibility != value) { visibility = value; RaisePropertyChanged("Visibility"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string property_name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property_name));
        }
    }
    public class AppItemSeparator : AppItem
    {
        public AppItemSeparator()
        {
        }
    }
    public class AppItemAction : AppItem
    {
        private string label = string.Empty;
        private RelayCommand execute;
        public AppItem[] Items { get; set; }
        public string Label { get { return label; } set { if (label != value) { label = value; RaisePropertyChanged("Label"); } } }
        public Action ExecuteAction { get; set; }
        public RelayCommand Execute 
        { 
            get 
            {
                // Created on first access and then reused. The command reads ExecuteAction each
                // time it runs, so the action can be set after binding, and a null action does
                // nothing.
                if (execute == null)
                    execute = new RelayCommand(() => { if (ExecuteAction != null) ExecuteAction(); });
                return execute;
            }
        }
    }
}
