/*
 * Wizard step for choosing which sheets of the current document to publish: none, all, or one
 * named sheet set. The available sets are copied from the sheets-selection service into a
 * collection that is shared with WPF under a lock. On first activation, and whenever a project
 * dialog result arrives, the document's stored preference is turned into a selection. A
 * placeholder entry is used when the stored set cannot be found. Continue writes the final choice
 * back to the sheets-selection service.
 */
namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Data;
    using Assemble.Dto.Contracts.Interfaces;
    using Assemble.Publisher.Common.Events;
    using Assemble.Publisher.Common.Models.Publish;
    using Caliburn.Micro;
    using NLog;
    using LogManager = NLog.LogManager;

    public class SelectSheetsViewModel :
        TransferStepViewModel<IModelsModel>,
        IHandle<DialogResult<Public.Data.Projects.Model>>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Single static placeholder, compared by reference. It is inserted at index 0 when the
        /// preferred set is missing and removed once a real set is chosen.
        /// </summary>
        private static readonly SheetSet PleaseSelectSheetSet = new SheetSet { Name = "Select a Sheet Set..." };

        private readonly IDocument _document;
        private readonly ISheetsSelection _sheetsSelection;
        private bool _activated;
        private readonly object _availableSheetSetsLock = new object();
        private SheetSelectionType _selectedSheets;
        private SheetSet _selectedSheetSet;

        public SelectSheetsViewModel(
            IModelsModel model, ITransferWizardViewModel wizard, IDocument document, ISheetsSelection sheetsSelection)
            : base(model, wizard)
        {
            this._document = document;
            this._sheetsSelection = sheetsSelection;
            this.AvailableSheetSets =
                new ObservableCollection<SheetSet>(this._sheetsSelection.AvailableSheetSets);
            // WPF takes this same lock when it reads the collection, so changes made under it from
            // another thread do not raise cross-thread collection errors.
            BindingOperations.EnableCollectionSynchronization(
                this.AvailableSheetSets, this._availableSheetSetsLock);
            this.ProjectLinkVisible = "Hidden";
        }

        public SheetSelectionType SelectedSheets
        {
            get => this._selectedSheets;
            set
            {
                if (value == this._selectedSheets)
                {
                    return;
                }

                // Sheet-set mode is refused while no real set exists; the old mode is kept without
                // any notice.
                if (value == SheetSelectionType.SheetSet && !this.SheetSetSelectionEnabled)
                {
                    return;
                }

                this._selectedSheets = value;
                this.NotifyOfPropertyChange(() => this.SelectedSheets);
                // SelectedSheetSet and CanContinue both depend on the mode, so bound controls are
                // told to re-read them.
                this.NotifyOfPropertyChange(() => this.SelectedSheetSet);
                this.NotifyOfPropertyChange(() => this.CanContinue);
            }
        }

        public ObservableCollection<SheetSet> AvailableSheetSets { get; }

        public bool SheetSetSelectionEnabled
        {
            get
            {
                lock (this._availableSheetSetsLock)
                {
                    // True when at least one entry is not the placeholder. A list holding only the
                    // placeholder gives false.
                    return this.AvailableSheetSets.Any(ss => ss != PleaseSelectSheetSet);
                }
            }
        }

        public SheetSet SelectedSheetSet
        {
            get => this._selectedSheetSet;
            set
            {
                if (value == this._selectedSheetSet)
                {
                    return;
                }

                this._selectedSheetSet = value;
                // Choosing any real set removes the placeholder, so it cannot be picked again.
                if (this._selectedSheetSet != null && this._selectedSheetSet != PleaseSelectSheetSet)
                {
                    lock (this._availableSheetSetsLock)
                    {
                        this.AvailableSheetSets.Remove(PleaseSelectSheetSet);
                    }
                }
                this.NotifyOfPropertyChange(() => this.SelectedSheets);
                this.NotifyOfPropertyChange(() => this.SelectedSheetSet);
                this.NotifyOfPropertyChange(() => this.CanContinue);
            }
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            // The preference is applied only on the first activation; coming back to this step
            // keeps the user's choice.
            if (!this._activated)
            {
                this.UpdateSheets();
                this._activated = true;
            }

            await base.OnActivateAsync(cancellationToken);
        }

        private SheetSet[] GetAvailableSheetSetsSnapshot()
        {
            lock (this._availableSheetSetsLock)
            {
                // Copied under the lock so later inserts or removes cannot disturb the caller's
                // iteration.
                return this.AvailableSheetSets.ToArray();
            }
        }

        private void TrySetPreferredSheetSet()
        {
            var availableSheetSetsSnapshot = this.GetAvailableSheetSetsSnapshot();
            var preferredSheetSetId = this.Model.GetSheetsSelection(this._document);
            // Mode is set to SheetSet so the first set can be preselected, then switched to All.
            // The dropdown then has a default if the user changes mode. With no real sets, the
            // SheetSet assignment is refused but the first entry is still stored.
            if (preferredSheetSetId == null || preferredSheetSetId == SheetSet.AllSheets.Id)
            {
                this.SelectedSheets = SheetSelectionType.SheetSet;
                this.SelectedSheetSet = availableSheetSetsSnapshot.FirstOrDefault();
                this.SelectedSheets = SheetSelectionType.All;
                return;
            }

            if (preferredSheetSetId == SheetSet.NoSheets.Id)
            {
                this.SelectedSheets = SheetSelectionType.SheetSet;
                this.SelectedSheetSet = availableSheetSetsSnapshot.FirstOrDefault();
                this.SelectedSheets = SheetSelectionType.None;
                return;
            }

            // A specific set was stored; it can be selected only when real sets exist.
            if (this.SheetSetSelectionEnabled)
            {
                this.SelectedSheets = SheetSelectionType.SheetSet;
                this.SelectedSheetSet =
                    availableSheetSetsSnapshot.FirstOrDefault(s => s.Id == preferredSheetSetId);
                // The stored id is not in the list, so the placeholder is shown, and CanContinue
                // stays false until a real set is picked.
                if (this.SelectedSheetSet == null)
                {
                    // We have an unavailable or not-found sheet set.
                    // Add "Select a sheet set..." as the selected item.
                    lock (this._availableSheetSetsLock)
                    {
                        this.AvailableSheetSets.Insert(0, PleaseSelectSheetSet);
                    }

                    this.SelectedSheetSet = PleaseSelectSheetSet;
                }
            }
            else
            {
                // No sets are available, so a specific stored preference falls back to all sheets.
                this.SelectedSheets = SheetSelectionType.All;
                this.SelectedSheetSet = availableSheetSetsSnapshot.FirstOrDefault();
            }
        }

        public override bool CanContinue =>
            this.SelectedSheets switch
            {
                SheetSelectionType.None => true,
                SheetSelectionType.All => true,
                SheetSelectionType.SheetSet => this.SelectedSheetSet != null &&
                                               this.SelectedSheetSet != PleaseSelectSheetSet,
                _ => false
            };

        public override bool Continue()
        {
            switch (this.SelectedSheets)
            {
                case SheetSelectionType.None:
                    this._sheetsSelection.SelectedSheetSet = SheetSet.NoSheets;
                    break;
                case SheetSelectionType.All:
                    this._sheetsSelection.SelectedSheetSet = SheetSet.AllSheets;
                    break;
                case SheetSelectionType.SheetSet:
                    this._sheetsSelection.SelectedSheetSet = this.SelectedSheetSet;
                    break;
                default:
                    // Any mode outside the three known values throws.
                    throw new ArgumentOutOfRangeException();
            }

            return true;
        }

        private void UpdateSheets()
        {
            // Get the previously selected sheet set ID from the document
            this.TrySetPreferredSheetSet();
        }

        /// <summary>
        /// A project dialog result re-applies the document's stored preference, overriding the
        /// current choice.
        /// </summary>
        public async Task HandleAsync(DialogResult<Public.Data.Projects.Model> message, CancellationToken cancellationToken)
        {
            this.UpdateSheets();
        }

        /// <summary>
        /// Opens the support page through the shell's default handler. Failures are logged and
        /// shown in a message box rather than thrown.
        /// </summary>
        public void OpenHelp()
        {
            try
            {
                var helpUrl = "https://knowledge.vendor.example/contact-support";
                var startInfo = new System.Diagnostics.ProcessStartInfo(helpUrl)
                {
                    UseShellExecute = true,
                    Verb = "open"
                };
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while trying to browse to the help");
                MessageBox.Show($"An error occurred while trying to browse to the help:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
