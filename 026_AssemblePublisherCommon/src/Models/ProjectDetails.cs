/*
 * Observable collections of domain projects, models and takeoff views. ProjectList stamps each
 * project it holds with the repository's WebAppUrl and sets the repository as Tag, both when it is
 * built and on every insert or replace. ModelList and TakeoffViewList only add an optional initial
 * sequence.
 */
using Assemble.Domain.Entities;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Assemble.Domain.Core;

namespace Assemble.Publisher.Common.Models
{
    public class ProjectList : ObservableCollection<Project>
    {
        private readonly RepositoryModel _repository;
        /// <summary>
        /// A non-null repository is required whenever projects are added, since its WebAppUrl is
        /// read for each item.
        /// </summary>
        public ProjectList(RepositoryModel repository, IEnumerable<Project> projects = null)
        {
            _repository = repository;
            if (projects != null)
            {
                foreach (Project item in projects)
                {
                    item.WebRootUrl = repository.WebAppUrl;
                    item.Tag = repository;
                    Add(item);
                }
            }
        }

        protected override void InsertItem(int index, Project item)
        {
            // WebAppUrl is copied at insert time, so projects already in the list keep the old
            // value if the repository's URL changes later.
            item.WebRootUrl = _repository.WebAppUrl;
            item.Tag = _repository;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, Project item)
        {
            item.WebRootUrl = _repository.WebAppUrl;
            item.Tag = _repository;
            base.SetItem(index, item);
        }
    }

    public class ModelList : ObservableCollection<Model>
    {
        /// <summary>
        /// A null sequence gives an empty list.
        /// </summary>
        public ModelList(IEnumerable<Model> models = null)
        {
            if (models != null)
            {
                this.AddRange(models);
            }
        }
    }

    public class TakeoffViewList : ObservableCollection<TakeoffView>
    {
        public TakeoffViewList(IEnumerable<TakeoffView> views = null)
        {
            if (views != null)
            {
                this.AddRange(views);
            }
        }
    }
}
