/*
 * Tracks the progress of one publish model whose group may merge several file associations, and
 * exposes it to the UI. The constructor builds one file view model per association and a named
 * log, and starts in "Queued". Subclasses supply the buffer ratio, results label and results path,
 * and the Initialize and Process work. Progress and object counts are always summed over the
 * files. Setting ProcessStatus re-raises every flag and the progress value that depend on it. The
 * cancel methods hold the same lock so that status and icon change together.
 */
using Assemble.Common.Core.Utility;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Publisher.Common.Events;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Public.Data.Projects;
using Model = Assemble.Public.Data.Projects.Model;
using Caliburn.Micro;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Assemble.Publisher.Common.ViewModels.Transfer;

public abstract class ModelProcessViewModel : ViewModel<IGrouping<Model, ModelAssociation>>, IProgressViewModel
{
	#region Logging

	private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

	#endregion Logging

	protected readonly IEventAggregator EventAggregator;
	private readonly bool IsUpdate;

	protected ModelProcessViewModel(IGrouping<Model, ModelAssociation> model, IEventAggregator eventAggregator, bool isUpdate)
		: base(model)
	{
		EventAggregator = eventAggregator;
		IsUpdate = isUpdate;

		// File rows are sorted by document name, one per association in the group.
		Files = new(model
			.OrderBy(m => m.Document.Name)
			.Select(ma => new FileProcessViewModel(ma)));

		CurrentStatus = "Queued";

		Log = new(Model.Key.ModelName + " Log", eventAggregator);
	}

	#region Properties

	/// <summary>
	/// Scales the total object count into the bar maximum, leaving room for work beyond the
	/// per-object count.
	/// </summary>
	protected abstract double ProgressBufferRatio { get; }
	private ProcessStatus _processStatus;
	public bool IsProcessed => ProcessStatus is ProcessStatus.Success or ProcessStatus.Failure;
	/// <summary>
	/// Success counts as successful only for an update run; otherwise this stays false even after
	/// Success.
	/// </summary>
	public bool IsSuccessful => ProcessStatus is ProcessStatus.Success && IsUpdate;
	public bool IsFailed => ProcessStatus is ProcessStatus.Failure;

	private FileProcessViewModel _currentFile;
	public FileProcessViewModel CurrentFile
	{
		get => _currentFile;
		set
		{
			if (
				value == _currentFile
			) return;

			_currentFile = value;
			NotifyOfPropertyChange(() => CurrentFile);
		}
	}
	public int CurrentObject => Files.Sum(f => f.CurrentObject);
	public int ObjectCount => Files.Sum(f => f.ObjectCount);

	public int ProgressValue
	{
		get
		{
			// While running, the raw count of processed objects is shown. Once finished, the count
			// is scaled by the same ratio as the maximum: with 40 objects and a ratio of 1.25, the
			// maximum is 50, and a finished run with 40 done also reports 50, so the bar fills.
			var progress = Files.Sum(f => f.CurrentObject);
			if (ProcessStatus is ProcessStatus.Success or ProcessStatus.Failure)
				progress = (int)(progress * ProgressBufferRatio);

			return progress;
		}
	}
	public int ProgressMaximum => (int)(Files.Sum(f => f.ObjectCount) * ProgressBufferRatio);

	private bool _isIndeterminate;
	public bool IsIndeterminate
	{
		get => _isIndeterminate;
		set
		{
			if (
				value == _isIndeterminate
			)
			{
				return;
			}

			_isIndeterminate = value;
			NotifyOfPropertyChange(() => this.IsIndeterminate);
		}
	}

	public ProcessStatus ProcessStatus
	{
		get => _processStatus;
		set
		{
			if (
				value == _processStatus
			)
			{
				return;
			}

			_processStatus = value;
			NotifyOfPropertyChange(() => this.ProcessStatus);
			NotifyOfPropertyChange(() => this.IsProcessed);
			NotifyOfPropertyChange(() => this.IsSuccessful);
			NotifyOfPropertyChange(() => this.IsFailed);
			NotifyOfPropertyChange(() => this.ProgressValue);
		}
	}

	public abstract string ResultsLabel { get; }

	private string _currentStatus;
	public string CurrentStatus
	{
		get => _currentStatus;
		set
		{
			if (
				value == _currentStatus
			)
			{
				return;
			}

			_currentStatus = value;
			NotifyOfPropertyChange(() => this.CurrentStatus);
		}
	}

	public string DisplayName => Model.Key.ModelName;
	/// <summary>
	/// True when more than one association is grouped under this model.
	/// </summary>
	public bool IsMerged => Model.Count() > 1;

	#endregion Properties

	#region Methods

	public abstract void Initialize(AssembleProcessModel processModel, CancellationToken cancellation);

	public abstract void Process(AssembleProcessModel processModel, PerformanceTimer timer, CancellationTokenSource cancellation);

	protected void OnCategoryChanged(object sender, CategoryNameEventArgs e)
	{
		// The "Finalizing" category updates the model's own status. Any other category is shown on
		// the current file, so CurrentFile must be set before such events arrive.
		if (e.CategoryName.Equals("Finalizing"))
		{
			CurrentStatus = "Finalizing...";
			return;
		}

		CurrentFile.CurrentStatus = "Processing: " + e.CategoryName;
	}

	#endregion Methods

	private BindableCollection<FileProcessViewModel> _files;

	public BindableCollection<FileProcessViewModel> Files
	{
		get => _files;
		set
		{
			if (
				value == _files
			) return;

			_files = value;
			NotifyOfPropertyChange(() => Files);
		}
	}

	private string _resultImage;
	public string ResultImage
	{
		get => _resultImage;
		set
		{
			if (
				value == _resultImage
			)
			{
				return;
			}

			_resultImage = value;
			NotifyOfPropertyChange(() => this.ResultImage);
			NotifyOfPropertyChange(() => HasResult);
		}
	}

	private LogViewModel _log;
	public LogViewModel Log
	{
		get => _log;
		set
		{
			if (
				value == _log
			) return;

			_log = value;
			NotifyOfPropertyChange(() => Log);
		}
	}

	/// <summary>
	/// Setting ResultImage also notifies this property, so the icon appears as soon as a path is
	/// set.
	/// </summary>
	public bool HasResult => !string.IsNullOrEmpty(ResultImage);

	public abstract string GetResultsPath(AssembleProcessModel processModel);

	protected void SetCancellingStatus()
	{
		lock (CurrentStatus)
		{
			// Skipped once processing has finished or any cancel text is already shown, so a later
			// call cannot overwrite "Cancelled" with "Cancelling...".
			if (!IsProcessed && !CurrentStatus.Contains("Cancel"))
			{
				CurrentStatus = "Cancelling...";
				ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";
			}
		}
	}

	public virtual void Cancel()
	{
		lock (CurrentStatus)
		{
			// A run that already succeeded keeps its result. Any other state becomes Failure, and
			// every file gets the same cancel icon with its status cleared.
			if (ProcessStatus != ProcessStatus.Success)
			{
				ProcessStatus = ProcessStatus.Failure;
				CurrentStatus = "Cancelled";
				ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";

				foreach (var file in Files)
				{
					file.ResultImage = ResultImage;
					file.CurrentStatus = null;
				}
			}
		}
	}
}
