/*
 * Holds the outcome of a license check as plain settable properties, plus four text properties
 * that are recomputed from those values on every read. The text properties have setters that
 * discard their input, so assigning or deserializing them never changes what they return.
 */
using System.Globalization;
using System;

namespace FenleNo.Licensing
{
    public class SimpleLicenseInfo
    {
        public SimpleLicenseInfo()
        {
        }

        /// <summary>
        /// Copies each value from other. The four description assignments land in no-op setters, so
        /// the copy's descriptions come from its own copied ExpirationDate, UserCount, ProjectCount
        /// and IsTrial.
        /// </summary>
        public SimpleLicenseInfo(SimpleLicenseInfo other)
        {
            LicenseFound = other.LicenseFound;
            ValidationError = other.ValidationError;
            ExpirationDate = other.ExpirationDate;
            IsTrial = other.IsTrial;
            UserCount = other.UserCount;
            DeveloperMode = other.DeveloperMode;
            ProjectCount = other.ProjectCount;
            IsAtOrOverLicense = other.IsAtOrOverLicense;
            ExpirationDescription = other.ExpirationDescription;
            UserCountDescription = other.UserCountDescription;
            ProjectCountDescription = other.ProjectCountDescription;
            LicenseTypeDescription = other.LicenseTypeDescription;
        }

        public bool LicenseFound { get; set; }

        public string ValidationError { get; set; }

        public DateTime ExpirationDate { get; set; }

        public bool IsTrial { get; set; }

        public int UserCount { get; set; }

        public bool DeveloperMode { get; set; }

        public int ProjectCount { get; set; }

        public bool IsAtOrOverLicense { get; set; }

        public string ExpirationDescription {
            get
            {
                // DateTime.MaxValue marks a license with no end date and shows as Auto-renew. Any
                // other date uses the current culture's short date pattern, so the text depends on
                // the machine's locale.
                return ExpirationDate == DateTime.MaxValue ? "Auto-renew" : ExpirationDate.ToShortDateString();
            }
            protected set
            {
                //Just a dummy setter for serialization purposes
            }
        }

        public string UserCountDescription {
            get
            {
                // A count of -1 means no limit. Every other count, including 0, is written with
                // invariant digits, so 0 shows as 0 rather than Unlimited.
                return UserCount == -1 ? "Unlimited" : UserCount.ToString(CultureInfo.InvariantCulture);
            }
            protected set
            {
                //Just a dummy setter for serialization purposes
            }
        }

        public string ProjectCountDescription {
            get
            {
                // Same -1 rule as UserCountDescription, applied to ProjectCount.
                return ProjectCount == -1 ? "Unlimited" : ProjectCount.ToString(CultureInfo.InvariantCulture);
            }
            protected set
            {
                //Just a dummy setter for serialization purposes
            }
        }

        public string LicenseTypeDescription {
            get
            {
                return IsTrial ? "Trial" : "Subscription";
            }
            protected set
            {
                //Just a dummy setter for serialization purposes
            }
        }
    }
}
