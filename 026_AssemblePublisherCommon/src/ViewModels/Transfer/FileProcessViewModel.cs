/*
 * Tracks one file's progress in a batch: the status text, how many objects have been processed out
 * of how many were counted, and a result image once the work is done. Initialize must run before
 * processing. It hands the configuration and cancellation token to the wrapped document and counts
 * its objects, which sets the progress maximum. The progress properties are views of CurrentObject
 * and ObjectCount, so each setter raises notifications for the computed properties that depend on
 * it as well as for itself.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.Models.Publish;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    public class FileProcessViewModel : ViewModel<ModelAssociation>, IProgressViewModel
    {
        private bool _isProcessing;
        private string _resultImage;
        private int _currentObject;
        private string _currentStatus;
        private int _objectCount;

        public FileProcessViewModel(ModelAssociation model)
            : base(model)
        {
            // Zero objects makes the bar indeterminate until Initialize has counted something.
            CurrentObject = 0;
            ObjectCount = 0;
            CurrentStatus = "Queued";
        }

        /// <summary>
        /// Sets the status to "Analyzing" while counting and back to "Queued" afterwards, so
        /// processing itself is expected to set later statuses. This call blocks until the counting
        /// finishes or is cancelled.
        /// </summary>
        public void Initialize(PublisherConfiguration configuration, bool excludeHidden, CancellationToken cancellation)
        {
            CurrentStatus = "Analyzing";
            Model.Document.Configuration = configuration;
            Model.Document.SetCancellationToken(cancellation);
            // TakeWhile checks cancellation before each category, and HostExecute.Yield runs
            // between categories. For example, categories with 10, 0 and 5 objects give 15. If
            // cancellation arrives after the first category, the count stops at 10.
            ObjectCount = Model.Document.Categories
                .TakeWhile((c) => !cancellation.IsCancellationRequested)
                .Sum(c =>
                {
                    HostExecute.Yield();
                    return c.GetObjectCount(excludeHidden);
                });
            CurrentStatus = "Queued";
        }

        public string DisplayName => Model.Document.FileName;
        
        public IDocument Document => Model.Document;

        public int ProgressValue => CurrentObject;
        public int ProgressMaximum => ObjectCount;
        /// <summary>
        /// True whenever ObjectCount is 0, whether before Initialize, after a count cancelled
        /// early, or for a document with no counted objects.
        /// </summary>
        public bool IsIndeterminate => ProgressMaximum == 0;

        public int ObjectCount
        {
            get => _objectCount;
            set
            {
                if (value == _objectCount)
                    return;
                _objectCount = value;
                NotifyOfPropertyChange(() => ObjectCount);
                // ProgressValue and ProgressMaximum mirror the two counters, so they are
                // re-notified here. IsIndeterminate depends only on ObjectCount, which is why only
                // this setter raises it.
                NotifyOfPropertyChange(() => ProgressValue);
                NotifyOfPropertyChange(() => ProgressMaximum);
                NotifyOfPropertyChange(() => IsIndeterminate);
            }
        }

        public int  CurrentObject
        {
            get => _currentObject;
            set
            {
                if (value == _currentObject)
                    return;
                _currentObject = value;
                NotifyOfPropertyChange(() => CurrentObject);
                NotifyOfPropertyChange(() => ProgressValue);
                NotifyOfPropertyChange(() => ProgressMaximum);
            }
        }

        public string CurrentStatus
        {
            get => _currentStatus;
            set
            {
                if (value == _currentStatus)
                    return;
                _currentStatus = value;
                NotifyOfPropertyChange(() => CurrentStatus);
            }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                if (value == _isProcessing)
                    return;
                _isProcessing = value;
                NotifyOfPropertyChange(() => IsProcessing);
            }
        }

        public string ResultImage
        {
            get => _resultImage;
            set
            {
                if (value == _resultImage)
                    return;
                _resultImage = value;
                NotifyOfPropertyChange(() => ResultImage);
                // HasResult is computed from ResultImage, so it must be re-notified whenever the
                // image changes.
                NotifyOfPropertyChange(() => HasResult);
            }
        }

        public bool HasResult => !string.IsNullOrEmpty(ResultImage);

    }
}
