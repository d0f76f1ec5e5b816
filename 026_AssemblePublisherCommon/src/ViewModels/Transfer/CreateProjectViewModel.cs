/*
 * Collects a project name, job code and description for a new project and publishes the outcome as
 * a DialogResult<Project> with this dialog as the sender. Accept checks the declared rules through
 * Validate and then sends the filled Project. Cancel sends a result with no project. When an
 * auto-publish configuration carries a project name, all three fields come from that configuration
 * and Accept is queued to run without user input. Each property setter raises a change
 * notification only when the value actually differs, so a binding that writes back the same string
 * causes no extra update.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Windows;
using Assemble.Publisher.Common.Events;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Validations;
using Assemble.Public.Data.Projects;
using Caliburn.Micro;
using NLog;
using LogManager = NLog.LogManager;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    public class CreateProjectViewModel : DialogViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        private string _projectDescription;
        private string _projectJobCode;
        private string _projectName;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Unlike the model dialog, this one has no target and starts with empty fields.
        /// </summary>
        public CreateProjectViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            DisplayName = "Create a Project";

            // Only null is checked here, so a configured name that is empty or whitespace still
            // queues Accept. Accept then publishes only if Validate reports no errors.
            if (AutoPublish.Config != null && AutoPublish.Config.ProjectName != null)
            {
                Logger.Info("AutoPublish: Creating project '{0}'", AutoPublish.Config.ProjectName);
                ProjectName = AutoPublish.Config.ProjectName;
                // The job code and the description are copied even when they are null, because the
                // empty optional fields only carry length and HTML-tag limits.
                ProjectJobCode = AutoPublish.Config.ProjectJobCode;
                ProjectDescription = AutoPublish.Config.ProjectDescription;
                // Accept is queued on the dispatcher instead of being called directly, so it runs
                // after construction has finished.
                Application.Current.Dispatcher.BeginInvoke(Accept);
            }
        }

        [Required(AllowEmptyStrings = false, ErrorMessage = "Project name is required")]
        [TrimmedStringLength(50, MinimumLength = 3, ErrorMessage = "Project name must be between 3 and 50 characters")]
        [DoesNotContainHtmlTag(50, MinimumLength = 3, ErrorMessage = "Project names cannot contain HTML tags")]
        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                if (value == _projectName)
                    return;
                _projectName = value;
                NotifyOfPropertyChange(() => ProjectName);
            }
        }

        [TrimmedStringLength(255, ErrorMessage = "Maximum Length: 255 characters")]
        [DoesNotContainHtmlTag(255, ErrorMessage = "Job codes cannot contain HTML tags")]
        public string ProjectJobCode
        {
            get { return _projectJobCode; }
            set
            {
                if (value == _projectJobCode)
                    return;
                _projectJobCode = value;
                NotifyOfPropertyChange(() => ProjectJobCode);
            }
        }

        [TrimmedStringLength(500, ErrorMessage = "Maximum Length: 500 characters")]
        [DoesNotContainHtmlTag(500, ErrorMessage = "Description cannot contain HTML tags")]
        public string ProjectDescription
        {
            get { return _projectDescription; }
            set
            {
                if (value == _projectDescription)
                    return;
                _projectDescription = value;
                NotifyOfPropertyChange(() => ProjectDescription);
            }
        }

        /// <summary>
        /// Validation runs first. Any failed rule, such as a 51-character name or a description
        /// containing an HTML tag, leaves HasErrors set, and the method returns without publishing
        /// anything.
        /// </summary>
        public override void Accept()
        {
            Validate();
            if (HasErrors)
            {
                return;
            }

            // The Project is built from the current property values. Its JobCode and Description
            // may still be null.
            var project = new Project()
            {
                ProjectName = ProjectName,
                JobCode = ProjectJobCode,
                Description = ProjectDescription,
            };
            _eventAggregator.PublishOnCurrentThreadAsync(new DialogResult<Project>(this, project));
        }

        /// <summary>
        /// Publishes a result that holds only the sender, telling listeners that no project was
        /// created.
        /// </summary>
        public override void Cancel()
        {
            _eventAggregator.PublishOnCurrentThreadAsync(new DialogResult<Project>(this));
        }
    }
}
