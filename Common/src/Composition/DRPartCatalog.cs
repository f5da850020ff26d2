/*
 * Wraps another MEF catalog and changes which exports can satisfy an import, based on each
 * export's "DesignTime" metadata flag and on whether the catalog runs in design mode. Parts passes
 * straight through to the wrapped catalog. In runtime mode, exports flagged true are dropped. In
 * design mode, collection imports get every match, and single imports prefer an export flagged
 * true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Primitives;
using System.Linq;

namespace Common.Composition
{
    public class DRPartCatalog : ComposablePartCatalog
    {
        private ComposablePartCatalog _catalog;
        /// <summary>
        /// Only the two-argument constructor sets this, so the one-argument constructor always
        /// gives runtime filtering.
        /// </summary>
        private bool _designTime;

        public bool DesignTime
        {
            get { return _designTime; }
        }

        public DRPartCatalog(ComposablePartCatalog catalog)
        {
            _catalog = catalog;
        }

        public DRPartCatalog(ComposablePartCatalog catalog, bool designTime)
        {
            _designTime = designTime;
            _catalog = catalog;
        }

        public override IQueryable<ComposablePartDefinition> Parts
        {
            get
            {
                return _catalog.Parts;
            }
        }

        public override IEnumerable<Tuple<ComposablePartDefinition, ExportDefinition>> GetExports(
            ImportDefinition importDef)
        {
            // Design-mode collection imports skip the flag filtering and use the base matching
            // over Parts, so runtime and design-time exports both come back.
            if (importDef.Cardinality == ImportCardinality.ZeroOrMore && DesignTime)
            {
                return base.GetExports(importDef);
            }

            IList<Tuple<ComposablePartDefinition, ExportDefinition>> candidates =
                new List<Tuple<ComposablePartDefinition, ExportDefinition>>();

            foreach (var part in Parts)
            {
                foreach (ExportDefinition exportDefinition in part.ExportDefinitions)
                {
                    if (importDef.IsConstraintSatisfiedBy(exportDefinition))
                    {
                        var partAndExport = new Tuple<ComposablePartDefinition, ExportDefinition>(part, exportDefinition);

                        object designTimeObject;
                        // When the key is absent, designTimeObject stays null and ToBool turns it
                        // into false, so unflagged exports count as runtime exports.
                        exportDefinition.Metadata.TryGetValue("DesignTime", out designTimeObject);
                        var designTimeBool = ToBool(designTimeObject);

                        if (importDef.Cardinality == ImportCardinality.ZeroOrMore)
                        {
                            if (DesignTime || !designTimeBool)
                            {
                                candidates.Add(partAndExport);
                            }
                        }
                        else if (DesignTime)
                        {
                            // A single import in design mode keeps the first match, and each later
                            // export flagged true replaces the list. For matches A (unflagged), B
                            // (true) and C (true), C is returned; with no flagged match, A is
                            // returned.
                            if (candidates.Count == 0)
                            {
                                candidates.Add(partAndExport);
                            }
                            else if (designTimeBool)
                            {
                                candidates.Clear();
                                candidates.Add(partAndExport);
                            }
                        }
                        else if (!designTimeBool)
                        {
                            candidates.Add(partAndExport);
                        }
                    }
                }
            }

            return candidates;
        }

        /// <summary>
        /// Null gives false; otherwise the value's text is parsed, so true or "True" gives true and
        /// any unparseable text gives false.
        /// </summary>
        protected static bool ToBool(object value)
        {
            if (value == null)
            {
                return false;
            }

            var result = false;
            bool.TryParse(value.ToString(), out result);

            return result;
        }

    }
}
