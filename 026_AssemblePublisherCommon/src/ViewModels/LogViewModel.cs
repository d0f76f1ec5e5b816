/*
 * Collects log entries for a dialog and summarises them by severity. AddEntry appends to the bound
 * collection and announces the derived HasEntries and EntrySummary, which are recomputed from
 * Entries on every read. Accepting and cancelling both publish the same DialogResult carrying this
 * view model through the event aggregator.
 */
using Assemble.Publisher.Common.Events;
using Assemble.Publisher.Common.Models;
using Caliburn.Micro;
using System.Linq;

namespace Assemble.Publisher.Common.ViewModels
{
    public class LogViewModel : DialogViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        private BindableCollection<LogEntry> _entries;

        public LogViewModel(string displayName, IEventAggregator eventAggregator)
        {
            Entries = new BindableCollection<LogEntry>();
            DisplayName = displayName;
            _eventAggregator = eventAggregator;
        }

        public BindableCollection<LogEntry> Entries
        {
            get => _entries;
            set
            {
                if (value == _entries)
                    return;

                _entries = value;
                NotifyOfPropertyChange(() => Entries);
            }
        }

        /// <summary>
        /// Entries raises its own collection notifications, but HasEntries and EntrySummary are
        /// computed values, so they must be announced here or bound views keep showing stale text.
        /// </summary>
        public void AddEntry(LogEntry entry)
        {
            Entries.Add(entry);
            NotifyOfPropertyChange(() => HasEntries);
            NotifyOfPropertyChange(() => EntrySummary);
        }

        public bool HasEntries => _entries.Count > 0;

        /// <summary>
        /// The text depends on which counts are non-zero: 2 errors and 3 warnings give "2 errors, 3
        /// warnings", 2 errors alone give "2 errors", and no errors or warnings give an empty
        /// string.
        /// </summary>
        public string EntrySummary
        {
            get
            {
                if (ErrorCount > 0 && WarningCount > 0)
                {
                    return $"{ErrorCount} errors, {WarningCount} warnings";
                }

                if (ErrorCount > 0)
                {
                    return ErrorCount + " errors";
                }

                if (WarningCount > 0)
                {
                    return WarningCount + " warnings";
                }

                return string.Empty;
            }
        }

        public int ErrorCount => Entries.Count(e => e.Severity == LogSeverity.Error);

        public int WarningCount => Entries.Count(e => e.Severity == LogSeverity.Warning);

        public override void Accept()
        {
            _eventAggregator.PublishOnCurrentThreadAsync(new DialogResult(this));
        }

        public override void Cancel()
        {
            _eventAggregator.PublishOnCurrentThreadAsync(new DialogResult(this));
        }
    }
}
