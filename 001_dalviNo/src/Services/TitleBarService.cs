using System.Collections.ObjectModel;
using System.Windows.Input;
using Prism.Mvvm;
using dalviNo.Interfaces;
using dalviNo.Models.Controls;

namespace dalviNo.Services
{
    /// <summary>
    /// The state of the custom title bar, shared by the title bar view and the pages that change
    /// its buttons. Buttons are enabled and the center buttons shown until a page says otherwise.
    /// </summary>
    public class TitleBarService : BindableBase, ITitleBarService
    {
        private string m_title = string.Empty;
        public string Title { get => m_title; set => SetProperty(ref m_title, value); }

        private ICommand m_minimizeCommand;
        public ICommand MinimizeCommand { get => m_minimizeCommand; set => SetProperty(ref m_minimizeCommand, value); }

        private ICommand m_maximizeCommand;
        public ICommand MaximizeCommand { get => m_maximizeCommand; set => SetProperty(ref m_maximizeCommand, value); }

        private ICommand m_closeCommand;
        public ICommand CloseCommand { get => m_closeCommand; set => SetProperty(ref m_closeCommand, value); }

        private bool m_isMaximized;
        public bool IsMaximized { get => m_isMaximized; set => SetProperty(ref m_isMaximized, value); }

        private bool m_isMaximizeButtonEnabled = true;
        public bool IsMaximizeButtonEnabled { get => m_isMaximizeButtonEnabled; set => SetProperty(ref m_isMaximizeButtonEnabled, value); }

        private ObservableCollection<LabelLabelItem> m_centerButtons = new ObservableCollection<LabelLabelItem>();
        public ObservableCollection<LabelLabelItem> CenterButtons { get => m_centerButtons; set => SetProperty(ref m_centerButtons, value); }

        private LabelLabelItem m_activeCenterButton;
        public LabelLabelItem ActiveCenterButton { get => m_activeCenterButton; set => SetProperty(ref m_activeCenterButton, value); }

        private ObservableCollection<LabelLabelItem> m_rightButtons = new ObservableCollection<LabelLabelItem>();
        public ObservableCollection<LabelLabelItem> RightButtons { get => m_rightButtons; set => SetProperty(ref m_rightButtons, value); }

        private bool m_areButtonsEnabled = true;
        public bool AreButtonsEnabled { get => m_areButtonsEnabled; set => SetProperty(ref m_areButtonsEnabled, value); }

        private ObservableCollection<LabelLabelItem> m_altCenterButtons = new ObservableCollection<LabelLabelItem>();
        public ObservableCollection<LabelLabelItem> AltCenterButtons { get => m_altCenterButtons; set => SetProperty(ref m_altCenterButtons, value); }

        private bool m_showCenterButtons = true;
        public bool ShowCenterButtons { get => m_showCenterButtons; set => SetProperty(ref m_showCenterButtons, value); }
    }
}
