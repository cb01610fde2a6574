using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Companion
{
   /// <summary>
   /// DropDownButton class. This is a button with its own context menu.
   /// This is useful to let the users select the desired communication
   /// protocol ie Serial Port, Bluetooth LE, etc, when intializating
   /// capture libraries.
   /// </summary>
   public class DropDownButton : System.Windows.Controls.Primitives.ToggleButton
   {
        /// <summary>
        /// Class constructor
        /// </summary>
        public DropDownButton()
        {
            // Bind the ToggleButton.IsChecked property to the drop-down's IsOpen property
            Binding binding = new Binding("Menu.IsOpen");
            // The binding runs through this control, so it follows whichever ContextMenu is
            // currently assigned to Menu, and closing the menu unchecks the button.
            binding.Source = this;
            SetBinding(IsCheckedProperty, binding);

            // Listen to when the DataContext gets set on the control and
            // update the ContextMenu's DataContext
            this.DataContextChanged += delegate (object sender, DependencyPropertyChangedEventArgs args)
            {
                // Menu may not be set yet when the DataContext arrives; OnMenuChanged copies the
                // DataContext once a menu is assigned later.
                if (Menu != null)
                    Menu.DataContext = DataContext;
            };
        }

        #region Menu Dependency Property
        //-------------------------------------------------------
        //
        // Menu Dependency Property
        //
        //-------------------------------------------------------

        public static readonly DependencyProperty MenuProperty =
            DependencyProperty.Register("Menu", typeof(ContextMenu), typeof(DropDownButton),
            new UIPropertyMetadata(null, OnMenuChanged));

        public ContextMenu Menu
        {
            get
            {
                return (ContextMenu)GetValue(MenuProperty);
            }
            set
            {
                SetValue(MenuProperty, value);
            }
        }

        /// <summary>
        /// Runs whenever Menu is assigned, so a menu set after the DataContext still receives it.
        /// </summary>
        private static void OnMenuChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            DropDownButton dropDownButton = (DropDownButton)d;
            ContextMenu ctxMenu = (ContextMenu)e.NewValue;
            // NewValue is null when Menu is cleared, and there is no menu to give it to.
            if (ctxMenu != null)
                ctxMenu.DataContext = dropDownButton.DataContext;
        }

        #endregion

        /// <summary>
        /// Override of ToggleButton parent method. It triggers the child class to
        /// open the context menu.
        /// </summary>
        protected override void OnClick()
        {
            // Without a menu, a click does nothing, and the IsChecked binding keeps the button
            // unchecked.
            if (Menu != null)
            {
                // PlacementTarget and Placement are set on every click so the menu opens directly
                // below this button.
                Menu.PlacementTarget = this;
                Menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

                Menu.IsOpen = true;
            }
        }
    }
}
