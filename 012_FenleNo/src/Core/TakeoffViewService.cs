/*
 * Data service for takeoff views that sends id lookups and saves straight to the takeoff view
 * repository instead of the base class, and picks the views that apply to a model.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;

using System.Collections.Generic;

namespace FenleNo.Core
{
    public class TakeoffViewService : DataService<TakeoffView>, ITakeoffViewService
    {
        private readonly ITakeoffViewRepository _viewRepository;
        private readonly IConfigurationSettingRepository _configurationSettingRepository;

        public TakeoffViewService(ITakeoffViewRepository repository, IConfigurationSettingRepository configurationSettingRepository) : base(repository)
        {
            _viewRepository = repository;
            _configurationSettingRepository = configurationSettingRepository;
        }

        public TakeoffView GetById(int id)
        {
            return _viewRepository.GetByIdDapper(id);
        }

        public override bool Save(TakeoffView item)
        {
            return _viewRepository.Save(item);
        }

        /// <summary>
        /// Matches views bound to this model, plus default views with no model whose datasource
        /// equals the model's; both datasources are cast to int so the two enum types can be
        /// compared.
        /// </summary>
        public IEnumerable<TakeoffView> GetViewsForModel(Model model)
        {
            return FindBy(tv =>
                (tv.Model != null && tv.Model.Id == model.Id) || 
                ((int)tv.Datasource == (int)model.Datasource && tv.IsDefault && tv.Model == null));
        }
    }
}
