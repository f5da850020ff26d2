/*
 * Builds a MEF container from the distinct assemblies of the given types, wrapped in a
 * DRPartCatalog whose design mode comes from Utils.IsDesignMode. It then resolves view models by
 * contract name through an indexer.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

namespace Common.Composition
{
    public class SimpleViewModelLocator
    {
        /// <summary>
        /// This field is static, so each new locator replaces the container that every instance's
        /// indexer reads.
        /// </summary>
        private static CompositionContainer _container;

        /// <summary>
        /// Builds one catalog from the assemblies that contain the given types, each assembly once.
        /// </summary>
        public SimpleViewModelLocator(Type[] assembliesArray)
        {
            var isDesignMode = Common.Utils.Utils.IsDesignMode();
            AggregateCatalog aggregateCatalog = new AggregateCatalog();
            if (assembliesArray.Length > 0)
            {
               foreach (var assembly in assembliesArray.Select(type => type.Assembly).Distinct())
                {
                   aggregateCatalog.Catalogs.Add(new AssemblyCatalog(assembly));
                }
            }
            _container = new CompositionContainer(new DRPartCatalog(aggregateCatalog, isDesignMode));
        }

        public object this[string viewModel]
        {
            get
            {
                try
                {
                    return _container.GetExportedValue<object>(viewModel);
                }
                catch (Exception exception)
                {
                    // Composition failures, such as a missing or ambiguous export, give null; any
                    // other exception is rethrown.
                    if (exception is ImportCardinalityMismatchException || exception is CompositionContractMismatchException || exception is CompositionException)
                    {
                        return null;
                    }
                    throw; // This maintains all the StackTrace
                }                
            }
        }
    }
}
