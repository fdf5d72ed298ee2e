using Prism.Mvvm;

namespace dalviNo.Models.Meetings
{
    /// <summary>
    /// Person waiting to be admitted; name setters also notify the derived DisplayName and Initials
    /// bindings.
    /// </summary>
    public class WaitingPerson : BindableBase
    {
        #region Properties
        private string m_ID;
        /// <summary>
        /// The internal ID of a waiting person.
        /// </summary>
        public string ID
        {
            get => m_ID;
            set
            {
                SetProperty(ref m_ID, value);
            }
        }

        #region First & Last Name
        private string m_firstName;
        /// <summary>
        /// The first name of this person.
        /// </summary>
        public string FirstName
        {
            get => m_firstName;
            set
            {
                SetProperty(ref m_firstName, value);
                
                // The derived properties have no setters, so bindings update only through these
                // extra notifications.
                RaisePropertyChanged(nameof(DisplayName));
                RaisePropertyChanged(nameof(Initials));
            }
        }

        private string m_lastName;
        /// <summary>
        /// The last name of this person.
        /// </summary>
        public string LastName
        {
            get => m_lastName;
            set
            {
                SetProperty(ref m_lastName, value);
                
                RaisePropertyChanged(nameof(DisplayName));
                RaisePropertyChanged(nameof(Initials));
            }
        }
        #endregion

        private bool m_isAdmittingOrDenying;

        /// <summary>
        /// True while an admit or deny request for this person is in progress.
        /// </summary>
        public bool IsAdmittingOrDenying
        {
            get => m_isAdmittingOrDenying;
            set
            {
                SetProperty(ref m_isAdmittingOrDenying, value);
            }
        }

        #region Computed properties

        /// <summary>
        /// The full name of a person, contains first and last name.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // A missing last name avoids a trailing space; a null first name gives an empty
                // string.
                if (string.IsNullOrEmpty(LastName))
                    return $"{FirstName}";
                else
                    return $"{FirstName} {LastName}";
            }
        }

        /// <summary>
        /// The initials of a person, in upper case.
        /// In case there is no first and last name of the person available, the default 'P' is returned.
        /// If only the first name is available, the first two letters of it are returned.
        /// </summary>
        public string Initials
        {
            get
            {
                // Neither name gives the fallback "P".
                if (string.IsNullOrEmpty(LastName) && string.IsNullOrEmpty(FirstName))
                    return "P";
                else if (string.IsNullOrEmpty(LastName))
                {
                    // For a single name, one letter gives that letter and longer names give two,
                    // e.g. "anna" gives "AN".
                    return FirstName.Length < 2 ? $"{FirstName.ToUpper()[0]}" : $"{FirstName.ToUpper().Substring(0, 2)}";
                }
                else if (string.IsNullOrEmpty(FirstName))
                    return LastName.Length < 2 ? $"{LastName.ToUpper()[0]}" : $"{LastName.ToUpper().Substring(0, 2)}";
                else
                    return $"{FirstName.ToUpper()[0]}{LastName.ToUpper()[0]}";
            }
        }

        #endregion
        #endregion
    }
}
