/*
 * Holds the name and description typed into the create-model dialog, starting from the values on
 * the ModelSelectionViewModel it was opened for. Accept turns those values into a Model and Cancel
 * reports no model. Both publish a DialogResult<Model> through the event aggregator, with the
 * dialog itself as the sender, so that the listener can tell which dialog answered. When an
 * auto-publish configuration names a model, the dialog fills in that name and accepts itself
 * without user input.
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
    public class CreateModelViewModel : DialogViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private string _modelDescription;
        private string _modelName;

        public CreateModelViewModel(ModelSelectionViewModel target, IEventAggregator eventAggregator)
        {
            Target = target;
            // These two values come from the target and can be replaced by the auto-publish block
            // below.
            ModelName = target.ModelName;
            ModelDescription = target.ModelDescription;
            _eventAggregator = eventAggregator;

            DisplayName = "Create a Model";


            // A name that is null, empty or only whitespace does not trigger auto-accept, so the
            // user must confirm the dialog as usual.
            if (AutoPublish.Config != null && !string.IsNullOrWhiteSpace(AutoPublish.Config.ModelName))
            {
                Logger.Info("AutoPublish: Creating model '{0}'", AutoPublish.Config.ModelName);
                ModelName = AutoPublish.Config.ModelName;
                // Accept is queued on the dispatcher rather than called here, so it runs only
                // after the constructor has returned and every field, including the event
                // aggregator, is set.
                Application.Current.Dispatcher.BeginInvoke(Accept);
            }
        }
        
        public ModelSelectionViewModel Target { get; private set; }

        [Required(AllowEmptyStrings = false, ErrorMessage = "Model name is required")]
        [TrimmedStringLength(260, MinimumLength = 3, ErrorMessage = "Model name must be between 3 and 260 characters")]
        public string ModelName
        {
            get { return _modelName; }
            set
            {
                if (value == _modelName)
                    return;
                _modelName = value;
                NotifyOfPropertyChange(() => ModelName);
            }
        }

        [TrimmedStringLength(500, ErrorMessage = "Maximum Length: 500 characters")]
        public string ModelDescription
        {
            get { return _modelDescription; }
            set
            {
                if (value == _modelDescription)
                    return;
                _modelDescription = value;
                NotifyOfPropertyChange(() => ModelDescription);
            }
        }

        /// <summary>
        /// If Validate leaves HasErrors set, the method returns and nothing is published. For
        /// example, a two-character name breaks the declared 3 to 260 character range.
        /// </summary>
        public override void Accept()
        {
            Validate();
            if (HasErrors)
            {
                return;
            }

            var model = new Model()
            {
                ModelName = ModelName,
                Description = ModelDescription,
            };
            _eventAggregator.PublishOnCurrentThreadAsync(new DialogResult<Model>(this, model));
        }

        /// <summary>
        /// The result carries only the sender and no Model, which is how listeners tell a cancelled
        /// dialog from an accepted one.
        /// </summary>
        public override void Cancel()
        {
            _eventAggregator.PublishOnCurrentThreadAsync(new DialogResult<Model>(this));
        }
    }
}
