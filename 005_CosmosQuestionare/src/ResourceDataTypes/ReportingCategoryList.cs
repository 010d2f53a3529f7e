/*
 * A dictionary of reporting categories that sets UseLazyLoading to true and acts as its own
 * factory. It creates a ReportingCategory only for the type name ReportingCategory. Merge makes
 * this list match another list's categories and order while reusing existing objects that have a
 * matching Id.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.XPath;


namespace Cosmos.Questionare.ResourceDataTypes
{
    public class ReportingCategoryList : IndexedDictionary<ReportingCategory>, IIndexedDictionaryItemFactory<ReportingCategory>
    {
        public ReportingCategoryList()
            :
            base()
        {
            Factory = this;
        }

        protected override bool UseLazyLoading
        {
            get
            {
                return true;
            }
        }

        #region IIndexedDictionaryItemFactory<ReportingCategory> Members

        public ReportingCategory CreateInstance(string inTypeName)
        {
            return new ReportingCategory();
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return inTypeName == "ReportingCategory";
        }

        public string GetTypeName(ReportingCategory inInstance)
        {
            return "ReportingCategory";
        }

        #endregion

        /// <summary>
        /// After merging, the list holds exactly the categories of inToMergeWith, in its order.
        /// Example: if this list holds A and B and the other holds B' and C, then B is kept with
        /// the name of B', C is added as new, and A is dropped.
        /// </summary>
        public void Merge(ReportingCategoryList inToMergeWith)
        {
            List<ReportingCategory> mergedWithResult = new List<ReportingCategory>();

            Dictionary<Guid, ReportingCategory> iterateResult = new Dictionary<Guid, ReportingCategory>();

            foreach (ReportingCategory result in this.Values)
            {
                // Existing categories are indexed by Id before clearing. Duplicate Ids make
                // Dictionary.Add throw while the list is still unchanged.
                iterateResult.Add(result.Id, result);
            }

            this.Clear();

            foreach (ReportingCategory resourceToMerge in inToMergeWith.Values)
            {
                ReportingCategory resultMergedWith = null;

                if (iterateResult.TryGetValue(resourceToMerge.Id, out resultMergedWith))
                {
                    // The existing object is reused, so its Items and any outside references to it
                    // survive the merge.
                    mergedWithResult.Add(resultMergedWith);

                    resultMergedWith.Merge(resourceToMerge);
                }
                else
                {
                    // A new category gets the other category's name and Id but an empty Items
                    // collection, since Merge copies only the name.
                    resultMergedWith = new ReportingCategory(resourceToMerge.Name);
                    resultMergedWith.Id = resourceToMerge.Id;
                    resultMergedWith.Merge(resourceToMerge);

                    mergedWithResult.Add(resultMergedWith);
                }
            }

            foreach (ReportingCategory result in mergedWithResult)
            {
                this.Add(result);
            }
        }
    }
}
