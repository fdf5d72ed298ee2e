/*
 * Owned window that shows an archive icon and keeps a percentage label in step with its progress
 * bar.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using dalviNo.Common;


namespace dalviNo.Windows
{
    public partial class Progress : Window
    {
        public Progress(Window argOwner)
        {
            InitializeComponent();

            Owner = argOwner;
            ProgressIcon.Content = Icons.Archive;
        }

        private void Progressbar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Value 45 of Maximum 200 gives 0.225 * 100 = 22.5, which the int cast truncates, so
            // the label reads "22%".
            ProgressInPercent.Content = $"{(int)(Progressbar.Value/Progressbar.Maximum*100)}%";
        }
    }
}
