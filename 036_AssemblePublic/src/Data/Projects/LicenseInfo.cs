using System;
using System.Collections.Generic;
using System.Globalization;

namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Information about the license of the current Assemble instance.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseInfo"/> class.
        /// </summary>
        public LicenseInfo()
        {
            // Starts empty so a response with no activity serializes as an empty list.
            ActiveProjectInfo = new List<ActiveProjectInfo>();
        }

        /// <summary>
        /// <c>true</c> if a license was found, otherwise <c>false</c>.
        /// </summary>
        public bool LicenseFound { get; set; }

        /// <summary>
        /// An error message associated with the license (if any).  Often this is the client
        /// name.
        /// </summary>
        public string ValidationError { get; set; }

        /// <summary>
        /// The date the current license will expire.  This date is set to <see cref="DateTime.MaxValue"/>
        /// for auto-renew licenses.
        /// </summary>
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// <c>true</c> if the license is a trial, otherwise <c>false</c>.
        /// </summary>
        public bool IsTrial { get; set; }

        /// <summary>
        /// The allowed number of Assemble users.  If -1, there is no limit.
        /// </summary>
        public int UserCount { get; set; }

        /// <summary>
        /// <c>true</c> if Assemble is running in developer mode, otherwise <c>false</c>.  This is used
        /// for integration testing.
        /// </summary>
        public bool DeveloperMode { get; set; }
        

        /// <summary>
        /// The allowed number of Assemble projects.  If -1, there is no limit.
        /// </summary>
        public int ProjectCount { get; set; }
        
        /// <summary>
        /// The current number of projects with activity in the current month
        /// </summary>
        public int ActiveProjectCount { get; set; }

        /// <summary>
        /// A detailed list of projects with activity in the current month
        /// </summary>
        public List<ActiveProjectInfo> ActiveProjectInfo { get; set; }

        /// <summary>
        /// Indicator that the current environment has exceeded the allowed volume of activity as defined by the 
        /// license volume threshold
        /// </summary>
        /// <value>true if current activity is greater than the earned credit based on project count and license type</value>
        public bool IsAtOrOverLicense { get; set; }

        /// <summary>
        /// Gets the expiration description.
        /// </summary>
        /// <value>The expiration description.</value>
        public string ExpirationDescription
        {
            get
            {
                // DateTime.MaxValue marks an auto-renew license, so it is shown as text instead of
                // a date.
                if (ExpirationDate == DateTime.MaxValue)
                {
                    return "Auto-renew";
                }
                // Short date in the current culture's format.
                return ExpirationDate.ToShortDateString();
            }
        }

        public string UserCountDescription
        {
            get
            {
                // -1 means no limit; any other value, including 0, is shown as the number.
                if (UserCount == -1)
                {
                    return "Unlimited";
                }
                // Invariant culture, so 1500 always shows as "1500" with no grouping separator.
                return UserCount.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string ProjectCountDescription
        {
            get
            {
                // Same -1 rule as UserCountDescription.
                if (ProjectCount == -1)
                {
                    return "Unlimited";
                }
                return ProjectCount.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string LicenseTypeDescription
        {
            get
            {
                // Any non-trial license is shown as a subscription.
                if (IsTrial)
                {
                    return "Trial";
                }
                return "Subscription";
            }
        }
    }

    public class ActiveProjectInfo
    {
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public bool IsArchived { get; set; }
        /// <summary>
        /// With EventYear and EventMonth, this places the activity counts in a calendar month.
        /// </summary>
        public bool IsCurrentMonth { get; set; }
        public int EventYear { get; set; }
        public int EventMonth { get; set; }
        public int ActionsCount { get; set; }
        public bool IsActive { get; set; }
    }
}
