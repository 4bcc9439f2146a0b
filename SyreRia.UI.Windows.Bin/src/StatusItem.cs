/*
 * Represents one status message from a plugin for data binding: plugin name, message id, type,
 * text, icon URL, resolution URL and a size. Each setter raises PropertyChanged only when the
 * value actually changes. Type and IconUrl also raise a change for Icon, because Icon has no field
 * of its own and is computed from those two. The Resolve command passes ResolutionUrl together
 * with Width and Height to AppInstance.Features.HandleUrl.
 */
using System;
using System.ComponentModel;
using System.Windows;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using SyreRia.UI.Plugin;

namespace SyreRia.UI.Windows
{
		public class StatusItem : INotifyPropertyChanged
		{
			private string plugin_name = string.Empty;
		    /// <summary>
		    /// The id is kept as a string that defaults to "0", not as a number.
		    /// </summary>
		    private string plugin_message_id = "0";
			private MessageType type = MessageType.Information;
			private string icon_url = string.Empty;
			private string message = string.Empty;
			private string resolution_url = string.Empty;
			private int height;
			private int width;

		    public string PluginName
		    {
                get { return plugin_name; }
		        set
		        {
		            if (plugin_name != value)
		            {
		                plugin_name = value;
		                // With no subscribers PropertyChanged is null, so the check skips raising
		                // rather than throwing.
		                if (PropertyChanged != null)
		                    PropertyChanged(this, new PropertyChangedEventArgs("PluginName"));
		            }
		        }
		    }

		    public string PluginMessageId
		    {
                get { return plugin_message_id; }
                set
                {
                    if (plugin_message_id != value)
                    {
                        plugin_message_id = value;
                        if (PropertyChanged != null)
                            PropertyChanged(this, new PropertyChangedEventArgs("PluginMessageId"));
                    }
                }
		    }

		    public MessageType Type
		    {
                get { return type; }
		        set
		        {
		            if (type != value)
		            {
		                type = value;
		                if (PropertyChanged != null)
		                {
		                    PropertyChanged(this, new PropertyChangedEventArgs("Type"));
		                    // Icon depends on Type, so bindings to Icon are told to re-read it as
		                    // well.
		                    PropertyChanged(this, new PropertyChangedEventArgs("Icon"));
		                }
		            }
		        }
		    }

		    public string IconUrl
		    {
		        get { return icon_url; }
		        set
		        {
		            if (icon_url != value)
		            {
		                icon_url = value;
		                if (PropertyChanged != null)
		                {
		                    PropertyChanged(this, new PropertyChangedEventArgs("IconUrl"));
		                    // Icon returns IconUrl when it is set, so a change here can change the
		                    // displayed icon.
		                    PropertyChanged(this, new PropertyChangedEventArgs("Icon"));
		                }
		            }
		        }
		    }
			
			public string Icon
			{
                get { 
                    if (String.IsNullOrEmpty(IconUrl))
                    {
                        switch(Type)
                        {
                            case MessageType.Error: return "syreria://error";
                            case MessageType.Warning: return "syreria://warning";
                            case MessageType.Information: return "syreria://information";
                            case MessageType.Completed: return "syreria://warning";
                            default: return "syreria://warning";
                        }
                    }
                    return IconUrl;
                }
			}
			
			public string Message
			{
                get { return message; }
                set
                {
                    if (message != value)
                    {
                        message = value;
                        if (PropertyChanged != null)
                            PropertyChanged(this, new PropertyChangedEventArgs("Message"));
                    }
                }
			}

	        public string ResolutionUrl
	        {
                get { return resolution_url; }
	            set
	            {
	                if (resolution_url != value)
	                {
	                    resolution_url = value;
                        if (PropertyChanged != null)
                            PropertyChanged(this, new PropertyChangedEventArgs("ResolutionUrl"));
	                }
	            }
	        }

	        /// <summary>
	        /// Width and Height are not used for layout here; they are only passed to HandleUrl by
	        /// Resolve and default to 0.
	        /// </summary>
	        public int Height
	        {
                get { return height; }
	            set
	            {
                    if (height != value)
                    {
                        height = value;
                        if (PropertyChanged != null)
                            PropertyChanged(this, new PropertyChangedEventArgs("Height"));
                    }
	            }
	        }

 	        public int Width
	        {
                get { return width; }
	            set
	            {
                    if (width != value)
                    {
                        width = value;
                        if (PropertyChanged != null)
                            PropertyChanged(this, new PropertyChangedEventArgs("Width"));
                    }
	            }
	        }

	        private RelayCommand resolve;

	        /// <summary>
	        /// Created once; because the lambda reads ResolutionUrl, Width and Height when it runs,
	        /// values changed after creation are still the ones used.
	        /// </summary>
	        public RelayCommand Resolve
	        {
	            get
	            {
	                if (resolve == null)
                        resolve = new RelayCommand(delegate
                            {
                                AppInstance.Features.HandleUrl(ResolutionUrl, Width, Height);
                            });
                return resolve;
            }
	        }

	        /// <summary>
	        /// Raised from every setter above; there is no shared helper, so each setter checks it
	        /// for null itself.
	        /// </summary>
	        public event PropertyChangedEventHandler PropertyChanged;
		}
}
