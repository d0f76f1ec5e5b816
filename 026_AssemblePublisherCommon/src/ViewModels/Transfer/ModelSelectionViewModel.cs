/*
 * Lets the user pick which existing model, or a new one, each file association publishes to. The
 * model list is shared and can start with a "Create Model..." prompt. The list shown for a row
 * keeps that prompt plus only the models of the document's datasource. Update fills in a selection
 * that is still empty, first from a stored model id and then by matching name and datasource. When
 * neither finds a model and creation is allowed, it adds a new model to the shared list. Changes
 * to the shared collection re-raise AssembleModels, so every row that holds the list refreshes.
 */
using Assemble.Common.Core.Utility;
using Assemble.Domain.Entities;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Public.Data.Projects;
using Model = Assemble.Public.Data.Projects.Model;
using Datasource = Assemble.Domain.Entities.Datasource;
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Assemble.Publisher.Common.ViewModels.Transfer;

public class ModelSelectionViewModel : ViewModel<ModelAssociation>
{
	#region Logging

	private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

	#endregion Logging

	/// <summary>
	/// Sentinel entry with id -1. AssembleModels shows it first when it heads the list, and
	/// IsModelSelected treats it as no real choice.
	/// </summary>
	public static readonly Model CreateNewModelPrompt = new()
	{
		Id = -1,
		ModelName = "Create Model..."
	};

	private readonly bool _canCreateModel;
	private readonly BindableCollection<Model> _assembleModels;

	public ModelSelectionViewModel(ModelAssociation model, BindableCollection<Model> assembleModels, bool canCreateModel) : base(model)
	{
		_canCreateModel = canCreateModel;
		_assembleModels = assembleModels;
		_assembleModels.CollectionChanged += (sender, args) =>
		{
			NotifyOfPropertyChange(nameof(AssembleModels));
		};
	}

	public string FileName => Model.Document.FileName;

	#region Properties
	public bool Include
	{
		get => Model.IsSelected;
		set
		{
			if (
				value == Model.IsSelected
			)
			{
				return;
			}

			Model.IsSelected = value;
			NotifyOfPropertyChange(() => this.Include);
			// Notified here because the prompt's visibility depends on Include.
			NotifyOfPropertyChange(() => this.SelectPromptVisibility);
		}
	}

	public IEnumerable<Model> AssembleModels
	{
		get
		{
			// Only a negative id at the head of the list is treated as the prompt, so the prompt
			// must be inserted at index 0.
			if (_assembleModels.FirstOrDefault()?.Id < 0)
				yield return _assembleModels.First();

			foreach (var model in _assembleModels.Where(am => am.Datasource == Model.Document.Datasource.ToString()))
				yield return model;
		}
	}
	public Model SelectedAssembleModel
	{
		get => Model.AssembleModel;
		set
		{
			if (
				value == Model.AssembleModel
			) return;
			Model.AssembleModel = value;
			NotifyOfPropertyChange(() => this.SelectedAssembleModel);
			NotifyOfPropertyChange(() => this.IsModelSelected);
			NotifyOfPropertyChange(() => this.ModelName);
			NotifyOfPropertyChange(() => this.ModelDescription);
			NotifyOfPropertyChange(() => this.SelectPromptVisibility);
		}
	}
	#endregion Properties

	public Datasource Datasource => Model.Document.Datasource;

	/// <summary>
	/// Hidden rather than Collapsed, so the prompt keeps its space in the layout and rows do not
	/// shift.
	/// </summary>
	public Visibility SelectPromptVisibility => SelectedAssembleModel is null && Include
		? Visibility.Visible
		: Visibility.Hidden;

	public bool IsModelSelected => SelectedAssembleModel is not null
		&& SelectedAssembleModel != CreateNewModelPrompt;

	/// <summary>
	/// Without a real model, the document's own name is shown, which is also the name a created
	/// model would get.
	/// </summary>
	public string ModelName => IsModelSelected ? Model.AssembleModel.ModelName : Model.Document.Name;
	public string ModelDescription => IsModelSelected ? Model.AssembleModel.Description : null;

	public void SaveModelCookie(PublishModel publishModel)
	{
		publishModel.SaveModelCookie(Model);
	}

	public void Update(IModelsModel model)
	{
		// An existing selection is never replaced.
		if (SelectedAssembleModel is null)
		{
			var modelId = model.GetAssembleModelId(Model.Document);
			if (modelId.HasValue)
			{
				// SingleOrDefault throws if two visible models share the stored id.
				SelectedAssembleModel = AssembleModels.SingleOrDefault(m => m.Id == modelId.Value);
			}

			if (SelectedAssembleModel is null)
			{
				var fallback = AssembleModels.FirstOrDefault(m => m.ModelName == Model.Document.Name && m.Datasource == Model.Document.Datasource.ToString());

				if (fallback is null && _canCreateModel)
				{
					fallback = new Model()
					{
						ModelName = Model.Document.Name,
						Datasource = Model.Document.Datasource.ToString()
					};

					// The new model goes into the shared list, so other rows can also select it.
					_assembleModels.Add(fallback);
				}

				// This may be null when nothing matches and creation is not allowed, which leaves
				// the select prompt visible.
				SelectedAssembleModel = fallback;
			}
		}
	}

	public void InsertAssembleModel(int index, Model model)
	{
		_assembleModels.Insert(index, model);
		NotifyOfPropertyChange(() => AssembleModels);
	}
}
