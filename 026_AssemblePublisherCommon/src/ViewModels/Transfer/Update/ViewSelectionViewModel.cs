/*
 * Wraps a ModelView as a list entry, exposing its name and description as bindable properties that
 * write straight through to the wrapped view. AssembleView returns the wrapped ModelView itself,
 * which the selection step stores in the shared model.
 */
using Assemble.Public.Data.Projects;
using Caliburn.Micro;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Update
{
    public class ViewSelectionViewModel : ViewModel<ModelView>
    {
        public ViewSelectionViewModel(ModelView model) : base(model)
        {
        }

        public string Name
        {
            get => Model.ViewName;
            set
            {
                if (value == Model.ViewName) return;
                Model.ViewName = value;
                NotifyOfPropertyChange(() => Name);
            }
        }

        public string Description
        {
            get => Model.Description;
            set
            {
                if (value == Model.Description) return;
                Model.Description = value;
                NotifyOfPropertyChange(() => Description);
            }
        }
        
        /// <summary>
        /// The same object passed to the constructor, not a copy.
        /// </summary>
        public ModelView AssembleView => Model;
    }
}
