/*
 * Right-click menu rebuilt each time it opens. Callers register named buttons in
 * RegisteredButtons, each with an optional ShouldAdd predicate. OnRightClick opens and empties the
 * menu, then adds a MenuButton for every registration whose predicate is absent or returns true.
 * Clicking a button reports its name and the original sender to the click callbacks and empties
 * the menu. Close callbacks run when the ContextMenu's Closed event fires and when Show(false) is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Win32
{
    /// <summary>
    /// Interaction logic for ContextMenuView.xaml
    /// </summary>
    public partial class ContextMenuView : UserControl
    {
        /// <summary>
        /// Receives the right-click sender and mouse arguments and returns whether that button
        /// should appear.
        /// </summary>
        public delegate bool ShouldAdd(Object obj, MouseEventArgs e);

        public class ContextButtonData
        {
            public ContextButtonData(string icon, string text, ShouldAdd add)
            {
                Icon = icon;
                Text = text;
                Add = add;
            }

            public string Icon { get; set; }
            public string Text { get; set; }
            public ShouldAdd Add { get; set; }
        }

        public ContextMenuView()
        {
            InitializeComponent();
            _Init();
            // Must come after _Init, because the ContextMenu is only created there.
            this.mGrid.ContextMenu.Closed += ContextMenuClosed;
        }

        private void ContextMenuClosed(object sender, RoutedEventArgs e)
        {
            this.OnContextClose();
        }

        public void RegisterOnButtonClick(Action<string, Object> callback)
        {
            OnButtonClick += callback;
        }

        public void RegisterOnContextClose(Action callback)
        {
            OnContextClose += callback;
        }
        public bool isOpen()
        {
            return this.mGrid.ContextMenu.IsVisible;
        }
        public void Show(bool isVisible)
        {
            // Clearing first keeps items from an earlier right-click out of the new menu.
            this.ClearMenu();
            this.mGrid.ContextMenu.IsOpen = isVisible;
            
            if(!isVisible)
            {
                this.OnContextClose();
            }
        }

        public void RegisterButton(string name, string icon, string labelText, ShouldAdd shouldAdd = null)
        {
            // Dictionary.Add throws ArgumentException if the same name is registered twice.
            RegisteredButtons.Add(name, new ContextButtonData(icon, labelText, shouldAdd));
        }

        public void OnRightClick(Object obj, Object sender, MouseEventArgs e)
        {
            this.Show(true);

            foreach (var button in RegisteredButtons)
            {
                // A null predicate means the button is always shown.
                if (button.Value.Add != null && false == button.Value.Add(sender, e))
                {
                    continue;
                }

                this.AddButton(button.Key, button.Value.Icon, button.Value.Text, sender);
            }
        }

        private class MenuButton : MenuItem
        {
            public MenuButton(string name, string icon, string labelText, Action<string, Object> clickCallback, Action clearMenuCallback, Object sender)
            {
                OnButtonClick = clickCallback;
                ClearMenu = clearMenuCallback;
                Sender = sender;

                Name = name;
                Click += ButtonClick;

                var label = new MinecraftLabel{HorizontalAlignment = HorizontalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center };
                label.FontSize = 15;
                // Hit testing is disabled so clicks reach the menu item rather than the label.
                label.IsHitTestVisible = false;
                label.Foreground = new SolidColorBrush(Colors.Black);
                label.Content = labelText;

                this.Header = label;
            }

            private void ButtonClick(object sender, RoutedEventArgs e)
            {
                // Reports the sender captured when the menu was built, not the sender of this
                // click.
                OnButtonClick(this.Name, Sender);
                ClearMenu();
            }

            private Object Sender;
            private Action<string, Object> OnButtonClick = (buttonName, buttonSender)=>{};
            private Action ClearMenu = ()=>{};
        }

        private void _Init()
        {
            mGrid.ContextMenu = new ContextMenu();
            // FindResource throws if the style cannot be found.
            mGrid.ContextMenu.Style = this.FindResource("ContextMenuNoIcon") as Style;
        }

        private void AddButton(string name, string icon, string labelText, Object sender)
        {
            // The current delegate values are passed in, so click callbacks registered later do
            // not reach buttons already built.
            this.mGrid.ContextMenu.Items.Add(new MenuButton(name, icon, labelText, OnButtonClick, ClearMenu, sender));
        }

        private void ClearMenu()
        {
            this.mGrid.ContextMenu.Items.Clear();
        }

        public Dictionary<string, ContextButtonData> RegisteredButtons = new Dictionary<string, ContextButtonData>();

        /// <summary>
        /// Both callbacks default to no-ops, so invoking them before any registration is harmless.
        /// </summary>
        private Action<string, Object> OnButtonClick = (buttonName, Object)=>{};
        private Action OnContextClose = ()=>{};
    }
}
