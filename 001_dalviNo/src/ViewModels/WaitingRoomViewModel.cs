/*
 * Shows the meeting's waiting room and lets the user admit or deny people waiting on the device.
 * OnNavigatedTo takes the device, window info and a close command from the parameters. It
 * subscribes to height changes and creates a Polling object that is given UpdateWaitingRoom and a
 * one-second TimeSpan. Each poll rebuilds the list of waiting people and republishes it only when
 * its membership changes. Admit, deny and admit-all send actions to the meeting window and record
 * those people in m_removedWaitingPersons, which keeps their busy flag across polls until the
 * device stops listing them. A failed device call ends the room through Close, which stops
 * polling, unhooks handlers and runs the supplied close command; Destroy does the cleanup without
 * the command.
 */
using NLog;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using dalviNo.Helper;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    public class WaitingRoomViewModel : BindableBase, INavigationAware, IRegionMemberLifetime, IDestructible
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 90.5% of the available height when expanded, 0 when minimized.
        /// </summary>
        private double m_maximizedHeight;
        private bool m_isAdmittingAll;
        private bool m_isMinimized = true;
        private ObservableCollection<WaitingPerson> m_waitingPersons;
        /// <summary>
        /// These three hold the first three entries of WaitingPersons, refreshed by
        /// UpdateWaitingPersons, and are null when fewer people wait.
        /// </summary>
        private WaitingPerson m_firstWaitingPerson;
        private WaitingPerson m_secondWaitingPerson;
        private WaitingPerson m_thirdWaitingPerson;
        /// <summary>
        /// People already admitted or denied here that the device may still report; entries rebuilt
        /// by a poll are flagged busy while they remain listed.
        /// </summary>
        private readonly List<WaitingPerson> m_removedWaitingPersons = new List<WaitingPerson>();
        /// <summary>
        /// Guards the poll's rebuild against the admit-all loop and against setting a person's
        /// flag.
        /// </summary>
        private readonly object m_waitingPersonsListLocker = new object();

        protected readonly IRegionManager m_regionManager;
        private Device m_device;
        private WindowInfo m_windowInfo;
        private ICommand m_closeCommand;
        private Polling m_polling;

        public double MaximizedHeight
        {
            get { return m_maximizedHeight; }
            set { SetProperty(ref m_maximizedHeight, value); }
        }

        public bool IsMinimized
        {
            get { return m_isMinimized; }
            set { SetProperty(ref m_isMinimized, value); }
        }

        public bool IsAdmittingAll
        {
            get { return m_isAdmittingAll; }
            set { SetProperty(ref m_isAdmittingAll, value); }
        }

        public ObservableCollection<WaitingPerson> WaitingPersons
        {
            get { return m_waitingPersons; }
            set { SetProperty(ref m_waitingPersons, value); }
        }

        public WaitingPerson FirstWaitingPerson
        {
            get { return m_firstWaitingPerson; }
            set { SetProperty(ref m_firstWaitingPerson, value); }
        }

        public WaitingPerson SecondWaitingPerson
        {
            get { return m_secondWaitingPerson; }
            set { SetProperty(ref m_secondWaitingPerson, value); }
        }

        public WaitingPerson ThirdWaitingPerson
        {
            get { return m_thirdWaitingPerson; }
            set { SetProperty(ref m_thirdWaitingPerson, value); }
        }

        public ICommand ToggleViewStateCommand => new DelegateCommand(ToggleViewState);
        public ICommand RemoveWaitingPersonCommand => new DelegateCommand<WaitingPerson>(RemoveWaitingPerson);
        public ICommand AdmitWaitingPersonCommand => new DelegateCommand<WaitingPerson>(AdmitWaitingPerson);
        public ICommand AdmitAllWaitingPersonsCommand => new DelegateCommand(AdmitAllWaitingPersons);
        /// <summary>
        /// False lets Prism remove this view from its region when it is navigated away from.
        /// </summary>
        public bool KeepAlive => false;

        [Obsolete("Use only for DesignInstance", true)]
        public WaitingRoomViewModel()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                // The two flags choose the designer layout: minimized with one person, or expanded
                // at height 600 with four people.
                bool simulateMinimized = true;
                bool simulateMaximized = true;

                WaitingPersons = new ObservableCollection<WaitingPerson>(new WaitingPerson[] {        
                        new WaitingPerson() { FirstName = "Jane", LastName = "Doe" }
                    });

                if (simulateMinimized)
                {
                    IsMinimized = true;
                }
                else
                {
                    IsMinimized = false;
                    MaximizedHeight = 600;

                    if (simulateMaximized)
                    {
                        WaitingPersons.AddRange(new WaitingPerson[] {
                            new WaitingPerson() { FirstName = "Max", LastName = "Mustermann" },
                            new WaitingPerson() { FirstName = "Erika", LastName = "Musterfrau" },
                            new WaitingPerson() { FirstName = "Jasmin", LastName = "Musterkind" }
                        });
                    }
                }

                UpdateWaitingPersons();
            }
        }

        public WaitingRoomViewModel(IRegionManager regionManager)
        {
            m_regionManager = regionManager;

            WaitingPersons = new ObservableCollection<WaitingPerson>();
            // Starting empty leaves all three slots null and forces the minimized state.
            UpdateWaitingPersons();
        }

        /// <summary>
        /// Always true, so an existing instance is reused for any navigation to this view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Without parameters under the empty key nothing is subscribed and no polling starts.
            if (navigationContext.Parameters[""] is WaitingRoomParameters parameters)
            {
                m_device = parameters.Device;
                m_windowInfo = parameters.WindowInfo;
                m_closeCommand = parameters.CloseCommand;
                //register upon title area height changes
                m_windowInfo.PropertyChanged += WindowInfoPropertyChanged;

                m_polling = new Polling(nameof(WaitingRoomViewModel),
                   StartPolling, StopPolling,
                   m_device,
                   new DelegateCommand(() =>
                   {
                       // The Polling object is given a command that closes with a default close
                       // info.
                       Close(new MeetingCloseInfo());
                   }),
                   UpdateWaitingRoom,
                   TimeSpan.FromSeconds(1));

                StartPolling();
            }
        }

        public void Destroy() => CloseHandlers();

        private void WindowInfoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var info = (WindowInfo)sender;

            // Only AvailableHeight changes matter; the value is written back to the stored info
            // and the expanded height is recomputed.
            if (e.PropertyName == nameof(info.AvailableHeight))
            {
                m_windowInfo.AvailableHeight = info.AvailableHeight;
                SetMaximizedHeight(m_windowInfo.AvailableHeight);
            }
        }

        /// <summary>
        /// For example, an available height of 800 gives 724.
        /// </summary>
        private void SetMaximizedHeight(double availableHeight) => MaximizedHeight = availableHeight * 0.905;

        private void UpdateWaitingRoom()
        {
            WaitingRoom waitingRoomState = null;
            var commResult = Commands.GetWaitingRoom(m_device, ref waitingRoomState);
            if (commResult != CommResults.OK)
            {
                m_logger.Error(nameof(WaitingRoomViewModel) + "." + nameof(UpdateWaitingRoom) + ": Failed to get waiting room state (Error: " + Communicator.GetError(commResult) + ")");

                // Close is queued on the UI dispatcher because this runs from the poll; if there
                // is no current application, nothing closes.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    Close(new MeetingCloseInfo(commResult));
                });
            }
            else
            {
                // A null state or a None waiting room type leaves the current list untouched.
                if (waitingRoomState != null && (waitingRoomState.Type != WaitingRoomType.None))
                {
                    lock (m_waitingPersonsListLocker)
                    {
                        var newWaitingPersons = new ObservableCollection<WaitingPerson>();
                        // Stays true only if every reported ID is already in the list. With [A,B]
                        // shown, a report of [A,C] replaces the list because C is new. A report of
                        // [A] also replaces it because the count differs. A report of [B,A] keeps
                        // the old list, with its order and flags.
                        bool onlyExisting = true;

                        foreach (var participant in waitingRoomState.Participants)
                        {
                            onlyExisting &= WaitingPersons.Any(x => x.ID == participant.ID);
                            newWaitingPersons.Add(new WaitingPerson()
                            {
                                ID = participant.ID,
                                FirstName = participant.FirstName,
                                LastName = participant.LastName,
                                IsAdmittingOrDenying = m_removedWaitingPersons.Any(x => x.ID == participant.ID)
                            });
                        }

                        // When no reported person is still pending but some were recorded, every
                        // pending action has been resolved. For example, after admitting A, a
                        // report of only B resets admit-all and clears the record.
                        if (!(newWaitingPersons.Any(x => x.IsAdmittingOrDenying == true)) && m_removedWaitingPersons.Count > 0)
                        {
                            IsAdmittingAll = false;
                            m_removedWaitingPersons.Clear();
                        }

                        if (!onlyExisting || newWaitingPersons.Count != WaitingPersons.Count)
                        {
                            WaitingPersons = newWaitingPersons;

                            UpdateWaitingPersons();
                        }
                    }
                }
            }
        }

        private void ToggleViewState()
        {
            IsMinimized = !IsMinimized;

            // Minimizing collapses the height to 0; expanding uses the current available height.
            SetMaximizedHeight(IsMinimized ? 0 : m_windowInfo.AvailableHeight);
        }

        /// <summary>
        /// Sends a Deny for the person's ID to the meeting window; with no window nothing is sent
        /// or recorded.
        /// </summary>
        private void RemoveWaitingPerson(WaitingPerson person)
        {
            var commResult = MelnotroWindowsHelper.GetMeetingWindow(m_device, out var meetingWindow);
            if (commResult != CommResults.OK)
            {
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    Close(new MeetingCloseInfo(commResult));
                });
                return;
            }

            if (meetingWindow != null)
            {
                commResult = Commands.SendWaitingRoomAction(m_device, meetingWindow.Id, WaitingRoomAction.Deny, person.ID);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error(nameof(WaitingRoomViewModel) + "." + nameof(RemoveWaitingPerson) + ": Failed to remove/deny waiting person (Error: " + Communicator.GetError(commResult) + ")");

                    Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        Close(new MeetingCloseInfo(commResult));
                    });
                    return;
                }

                // The flag is set on the list entry with the same ID, then the slots refresh. The
                // person is remembered so later rebuilds keep them marked until the device drops
                // them.
                SetIsAdmittingOrDenying(person, true);
                UpdateWaitingPersons();
                m_removedWaitingPersons.Add(person);
            }
        }

        /// <summary>
        /// Same flow as RemoveWaitingPerson but with the Admit action.
        /// </summary>
        private void AdmitWaitingPerson(WaitingPerson person)
        {
            var commResult = MelnotroWindowsHelper.GetMeetingWindow(m_device, out var meetingWindow);
            if (commResult != CommResults.OK)
            {
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    Close(new MeetingCloseInfo(commResult));
                });
                return;
            }

            if (meetingWindow != null)
            {
                commResult = Commands.SendWaitingRoomAction(m_device, meetingWindow.Id, WaitingRoomAction.Admit, person.ID);
                if (commResult != CommResults.OK)
                {
                    m_logger.Error(nameof(WaitingRoomViewModel) + "." + nameof(AdmitWaitingPerson) + ": Failed to admit waiting person (Error: " + Communicator.GetError(commResult) + ")");

                    Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        Close(new MeetingCloseInfo(commResult));
                    });
                    return;
                }

                SetIsAdmittingOrDenying(person, true);
                UpdateWaitingPersons();
                m_removedWaitingPersons.Add(person);
            }
        }

        private void AdmitAllWaitingPersons()
        {
            var commResult = MelnotroWindowsHelper.GetMeetingWindow(m_device, out var meetingWindow);
            if (commResult != CommResults.OK)
            {
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    Close(new MeetingCloseInfo(commResult));
                });
                return;
            }

            if (meetingWindow != null)
            {
                // Set before the loop so the view reflects admit-all while the actions are sent.
                // It is reset only by UpdateWaitingRoom once no pending person remains.
                IsAdmittingAll = true;

                lock (m_waitingPersonsListLocker)
                {
                    // Held for the whole loop so a poll cannot replace WaitingPersons during the
                    // enumeration. The first failure stops the loop; people admitted before it
                    // stay flagged and recorded.
                    foreach (var waitingPerson in WaitingPersons)
                    {
                        commResult = Commands.SendWaitingRoomAction(m_device, meetingWindow.Id, WaitingRoomAction.Admit, waitingPerson.ID);
                        if (commResult != CommResults.OK)
                        {
                            m_logger.Error(nameof(WaitingRoomViewModel) + "." + nameof(AdmitAllWaitingPersons) + ": Failed to admit waiting person (Error: " + Communicator.GetError(commResult) + ")");

                            Application.Current?.Dispatcher.InvokeAsync(() =>
                            {
                                Close(new MeetingCloseInfo(commResult));
                            });

                            return;
                        }

                        SetIsAdmittingOrDenying(waitingPerson, true);
                        m_removedWaitingPersons.Add(waitingPerson);
                    }
                }

                // Reached only when every admit succeeded.
                UpdateWaitingPersons();
            }
        }

        /// <summary>
        /// ElementAtOrDefault yields null past the end, so with two people ThirdWaitingPerson
        /// becomes null.
        /// </summary>
        private void UpdateWaitingPersons()
        {
            FirstWaitingPerson = WaitingPersons.FirstOrDefault();
            SecondWaitingPerson = WaitingPersons.ElementAtOrDefault(1);
            ThirdWaitingPerson = WaitingPersons.ElementAtOrDefault(2);

            // An empty list always forces the minimized state.
            if (WaitingPersons.Count == 0)
                IsMinimized = true;

            // Raised even when the same collection is kept, so bindings re-read it after flags
            // change in place.
            RaisePropertyChanged(nameof(WaitingPersons));
        }

        /// <summary>
        /// Matches by ID because the passed object may be an entry from an earlier list; with no
        /// match nothing changes.
        /// </summary>
        private void SetIsAdmittingOrDenying(WaitingPerson person, bool isAdmittingOrDenying)
        {
            lock (m_waitingPersonsListLocker)
            {
                var waitingPerson = WaitingPersons.FirstOrDefault(x => x.ID == person.ID);

                if (waitingPerson != null)
                {
                    waitingPerson.IsAdmittingOrDenying = isAdmittingOrDenying;
                }
            }
        }

        private void CloseHandlers()
        {
            StopPolling();

            // Clearing the field makes a second call skip the unsubscription.
            if (m_windowInfo != null)
            {
                m_windowInfo.PropertyChanged -= WindowInfoPropertyChanged;
                m_windowInfo = null;
            }
        }

        private void Close(MeetingCloseInfo meetingCloseInfo)
        {
            // Cleanup runs first, so polling has stopped before the close command executes; the
            // command runs only if present and CanExecute agrees.
            CloseHandlers();

            if (m_closeCommand != null && m_closeCommand.CanExecute(meetingCloseInfo))
            {
                m_closeCommand.Execute(meetingCloseInfo);
            }
        }

        /// <summary>
        /// These wrappers are also handed to the Polling constructor as its start and stop
        /// callbacks.
        /// </summary>
        private void StartPolling() => m_polling.Start();
        private void StopPolling() => m_polling.Stop();
    }
}
