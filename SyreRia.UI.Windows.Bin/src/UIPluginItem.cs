/*
 * Wraps a plugin menu item tree for binding. The constructor recursively converts the item and its
 * children into UIPluginItem objects, and Label and Items expose them to the view. Execute
 * forwards the wrapped item to the menu's OpenService command.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyreRia.UI.Windows
{
    public class UIPluginItem
    {
        private UI.Plugin.PluginItem pi;
        private UIPluginItem[] items;
        private GalaSoft.MvvmLight.Command.RelayCommand execute;


        /// <summary>
        /// A null item gives an empty Label and an empty Items array, so templates can bind without
        /// null checks. Children are wrapped eagerly, so the whole subtree is built at construction
        /// time.
        /// </summary>
        public UIPluginItem(UI.Plugin.PluginItem pi)
        {
            this.pi = pi;
            if (pi == null)
            {
                this.items = new UIPluginItem[0];
            }
            else
            {
                var items = new List<UIPluginItem>();
                foreach (var i in pi.Items)
                {
                    items.Add(new UIPluginItem(i));
                }
                this.items = items.ToArray();
            }
        }

        public string Label
        {
            get
            {
                if (this.pi == null) return string.Empty;
                else return this.pi.Label;
            }
        }

        public UIPluginItem[] Items
        {
            get
            {
                return this.items;
            }
        }


        public GalaSoft.MvvmLight.Command.RelayCommand Execute
        {
            get
            {
                if (this.execute == null)
                {
                    // The command is built on first access and reused. For a wrapper around a null
                    // item, executing it does nothing.
                    this.execute = new GalaSoft.MvvmLight.Command.RelayCommand(
                        () =>
                        {
                            if (this.pi != null)
                            {
                                SyreRia.UI.Windows.ViewModelLocator.MenuStatic.OpenService.Execute(this.pi);
                            }
                        });
                }
                return this.execute;
            }
        }
    }
}
