using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace JallaVik
{
    /// <summary>
    /// What the properties panels share: their check box lists and the messages of name errors.
    /// </summary>
    internal static class PropertiesPanel
    {
        /// <summary>
        /// Fills the panel with a check box for each name, ticked where isChecked says, and, where
        /// detail gives text, that text beside it. A click hands changed the name and its new state.
        /// </summary>
        public static void FillCheckBoxes(Panel panel, IEnumerable<string> names, Func<string, bool> isChecked,
            bool enabled, Action<string, bool> changed, Func<string, string> detail = null)
        {
            panel.Children.Clear();
            foreach (string name in names)
            {
                CheckBox box = new CheckBox { Content = name, IsChecked = isChecked(name), IsEnabled = enabled };
                box.Click += (s, e) => changed(name, box.IsChecked == true);

                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(box);
                if (detail != null)
                {
                    row.Children.Add(new TextBlock { Text = detail(name), Margin = new System.Windows.Thickness(12, 0, 0, 0) });
                }
                panel.Children.Add(row);
            }
        }

        /// <summary>
        /// Runs a rename and returns the message for the name error it throws, or null when the name
        /// was taken.
        /// </summary>
        public static string NameError(Action rename)
        {
            try
            {
                rename();
                return null;
            }
            catch (Utils.EmptyNameException)
            {
                return StringLibrary.EmptyNameError;
            }
            catch (Utils.IllegalNameException)
            {
                return StringLibrary.IllegalNameStr;
            }
            catch (Utils.DuplicateNameException)
            {
                return StringLibrary.DuplicateNameError;
            }
        }
    }
}
