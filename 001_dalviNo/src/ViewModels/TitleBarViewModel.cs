/*
 * Fills the shared title bar from navigation parameters. Window commands are copied to the title
 * bar service, and center buttons are rebuilt as new items whose clicks go through a selection
 * handler. Right buttons are passed through as given. The center buttons act as a single-selection
 * group: the first becomes active on navigation, and a click on another moves the selection and
 * then runs that button's own command. The instance is kept alive and accepts every navigation, so
 * each navigation with parameters reconfigures the same instance.
 */
using Prism.Commands;
using Prism.Regions;
using System;
using System.Windows.Input;
using dalviNo.Interfaces;
using dalviNo.Models.Controls;
using dalviNo.Services;
using dalviNo.ViewParameters;
using dalviNo.Common;
using dalviNo.Extensions;
using System.Collections.ObjectModel;
using dalviNo.Properties;
using System.Windows;

namespace dalviNo.ViewModels
{
    public class TitleBarViewModel : INavigationAware, IRegionMemberLifetime
    {
        public ITitleBarService TitleBarService { get; }
        /// <summary>
        /// KeepAlive true keeps this instance in its region. Together with IsNavigationTarget
        /// returning true, every navigation reuses it.
        /// </summary>
        public bool KeepAlive => true;

        [Obsolete("Use only for DesignInstance", true)]
        public TitleBarViewModel()
        {
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                TitleBarService = new TitleBarService
                {
                    CenterButtons = new ObservableCollection<LabelLabelItem>
                    {
                        new() { Icon = Icons.icon_v3_home,  Text = Resources.meeting__control_switch__control_call },
                        new() { Icon = Icons.icon_v3_close,  Text = Resources.meeting__control_switch__control_content },
                        new() { Icon = Icons.icon_v3_settings,  Text = Resources.common__titles__settings },
                    },

                    RightButtons = new ObservableCollection<LabelLabelItem>
                    {
                        new() { Icon = Icons.icon_v3_plus,  Text = Resources.meeting__invite_participants__invite_button },
                        new() { Icon =Icons.icon_v3_logout, Text = Resources.dialog__meeting__leave__title,
                            IconFontSize = 20, IconAlignment = TextAlignment.Right, IconLocation = TextAlignment.Right,
                            Padding = new Thickness(20, 0, 10, 0), Margin = new Thickness(4, 0, 0, 0)},
                    },

                    AltCenterButtons = new ObservableCollection<LabelLabelItem>
                    {
                        new() { Text = Resources.meeting__control_switch__control_call },
                        new() { Text = Resources.meeting__control_switch__control_content },
                    }
                };

                TitleBarService.ActiveCenterButton = TitleBarService.AltCenterButtons[0];
                TitleBarService.ActiveCenterButton.IsSelected = true;
            }
        }

        public TitleBarViewModel(ITitleBarService tbs)
        {
            TitleBarService = tbs;
        }

        #region INavigationAware Members
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Parameters are read under the empty-string key. Without a TitleBarParameters there,
            // nothing on the title bar is changed.
            if (navigationContext.Parameters[""] is TitleBarParameters tbp)
            {
                TitleBarService.MinimizeCommand = tbp.MinimizeCommand;
                TitleBarService.MaximizeCommand = tbp.MaximizeCommand;
                TitleBarService.CloseCommand = tbp.CloseCommand;

                // center buttons
                TitleBarService.CenterButtons.Clear();

                // Center buttons are cleared even when tbp.CenterButtons is null. In that case
                // ActiveCenterButton is left as it was.
                if (tbp.CenterButtons != null)
                {
                    int index = 0;
                    foreach (LabelLabelItem button in tbp.CenterButtons)
                    {
                        // Copied on each iteration so that each lambda captures its own index
                        // rather than the final value of index.
                        int currentIndex = index;

                        // Appearance and enabled state are copied into new items, and the original
                        // ClickCommand is wrapped. For example, clicking the third button calls
                        // CenterButtonClicked(2, that button's command).
                        TitleBarService.CenterButtons.Add(new() 
                        { 
                            Icon = button.Icon, 
                            Text = button.Text, 

                            IconLocation = button.IconLocation, 
                            IconAlignment = button.IconAlignment,

                            IconColorDefault = button.IconColorDefault, 
                            IconColorMouseOver = button.IconColorMouseOver,
                            IconColorSelected = button.IconColorSelected,
                            IconColorDisabled = button.IconColorDisabled,

                            TextColorDefault = button.TextColorDefault,
                            TextColorMouseOver = button.TextColorMouseOver,
                            TextColorSelected = button.TextColorSelected,
                            TextColorDisabled = button.TextColorDisabled,

                            Background = button.Background,
                            BackgroundMouseOver = button.BackgroundMouseOver,
                            BackgroundSelected = button.BackgroundSelected,
                            BackgroundDisabled = button.BackgroundDisabled,

                            IsEnabled = button.IsEnabled,
                            ClickCommand = new DelegateCommand(() => CenterButtonClicked(currentIndex, button.ClickCommand))
                        });
                        index++;
                    }

                    // The first item becomes the active, selected button. An empty list leaves no
                    // active button.
                    if (TitleBarService.CenterButtons.Count > 0)
                    {
                        TitleBarService.ActiveCenterButton = TitleBarService.CenterButtons[0];
                        TitleBarService.ActiveCenterButton.IsSelected = true;
                    }
                    else
                    {
                        TitleBarService.ActiveCenterButton = null;
                    }
                }

                // right buttons
                TitleBarService.RightButtons.Clear();

                // Right buttons go straight to AddRange, with no copying or selection handling, so
                // they keep their own commands.
                if (tbp.RightButtons != null)
                    TitleBarService.RightButtons.AddRange(tbp.RightButtons);
            }

        }

        private void CenterButtonClicked(int index, ICommand? clickCommand)
        {
            // Ignores out-of-range indices and clicks on the already active button. With buttons 0
            // and 1 and button 0 active, a click on 1 deselects 0, selects 1 and runs its command.
            // A second click on 1 then does nothing.
            if (index >= 0 && index < TitleBarService.CenterButtons.Count &&
                TitleBarService.ActiveCenterButton != TitleBarService.CenterButtons[index])
            {
                if (TitleBarService.ActiveCenterButton != null)
                {
                    TitleBarService.ActiveCenterButton.IsSelected = false;
                }

                TitleBarService.ActiveCenterButton = TitleBarService.CenterButtons[index];
                TitleBarService.ActiveCenterButton.IsSelected = true;

                // The button's own command runs only after the selection has moved, and only if
                // CanExecute(null) allows it.
                if (clickCommand != null && clickCommand.CanExecute(null))
                    clickCommand.Execute(null);
            }
        }
        #endregion
    }
}
