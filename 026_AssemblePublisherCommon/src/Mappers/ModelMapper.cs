/*
 * Adapts an IDocument to the publisher's model interface. Categories walks the document's
 * categories lazily, applies the optional filter and hidden check, and passes each category to the
 * CategoryMapper, yielding every DTO it produces. Object progress events from the CategoryMapper
 * are re-raised as this class's MappingObject event, and MappingCategory is raised before each
 * accepted category. Cancellation is checked between categories and, for abortable documents, also
 * calls the document's Abort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Dto.Contracts.Interfaces;
using NLog;

namespace Assemble.Publisher.Common.Mappers
{
    public class ModelMapper : IModelMapper, IConfigurable
    {
        private readonly IDocument _document;
        private readonly CategoryMapper _mapper;
        private readonly PerformanceTimer _timer;
        private readonly Predicate<ICategory> _categoryfilter;
        private PublisherConfiguration _configuration;
        private readonly CancellationToken _cancellation;
        private readonly bool _applyVisibilityOverrides;
        public ModelMapper(IDocument document, CategoryMapper mapper, PerformanceTimer timer, CancellationToken cancellation, bool applyVisibilityOverrides = false, Predicate<ICategory> categoryFilter = null)
        {
            _document = document;
            _mapper = mapper;
            _timer = timer;
            _cancellation = cancellation;
            // Forwards each per-object event from the category mapper so that subscribers need
            // only this class.
            _mapper.MappingObject += (sender, args)=>OnMappingObject();
            _applyVisibilityOverrides = applyVisibilityOverrides;
            _categoryfilter = categoryFilter;
            if (_document is IAbortable abortable)
            {
                // Register runs Abort when the token is cancelled, or immediately if it is already
                // cancelled.
                _cancellation.Register(abortable.Abort);
            }
        }
        public IEnumerable<CategoryDto> Categories
        {
            get
            {
                foreach (var category in _document.Categories)
                {
                    // Checked only between categories; a category already being mapped stops
                    // through the CategoryMapper's own cancellation checks.
                    if(_cancellation.IsCancellationRequested)
                        break;
                    if (_categoryfilter == null || _categoryfilter(category))
                    {
                        // Raised before the hidden check, so hidden categories skipped below still
                        // raise it.
                        OnMappingCategory(category.Name);
                        var categoryToMap = category;
                        if (_applyVisibilityOverrides && categoryToMap.IsHidden)
                        {
                            continue;
                        }

                        Logger.Trace("Extract category: " + category.Name);
                        // The timer scope spans the yields below, so its time includes the
                        // consumer's processing of each chunk.
                        using (var catTimer = _timer.Time("Extract category: " + category.Name))
                        {
                            catTimer.IncrementCount(category.GetObjectCount(_applyVisibilityOverrides));
                            foreach (var categoryToSchema in _mapper.Map(category, catTimer))
                            {
                                yield return categoryToSchema;
                            }
                        }
                    }
                }
            }
        }

        public IEnumerable<UnitSettingDto> UnitSettings => _document.UnitSettings.Select(s => new UnitSettingDto()
        {
            UnitName = s.UnitName, UnitTypeName = s.UnitTypeName
        });

        public ICollection<ApplicationCategory> CategoryNames => _document.CategoryNames;

        public ICollection<EnumCatalogItem> EnumCatalog => _document.EnumCatalog;

        public event EventHandler<CategoryNameEventArgs> MappingCategory;

        private void OnMappingCategory(string categoryName)
        {
            MappingCategory?.Invoke(this, new CategoryNameEventArgs(categoryName));
        }

        public event EventHandler<EventArgs> MappingObject;
        
        private void OnMappingObject()
        {
            MappingObject?.Invoke(this, new EventArgs());
        }

        public PublisherConfiguration Configuration
        {
            get => _configuration;
            set
            {
                _configuration = value;
                ((IConfigurable)_document).Configuration = _configuration;
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
