/*
 * Plain data holder for one storage recommendation: its type, title, message and button label, and
 * optional suggested budgets in GB, either overall or per UUID.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public class StorageRecommendation
    {
        public StorageRecommendationType Type { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string ActionButtonTitle { get; set; }
        public double? SuggestedBudgetGB { get; set; }
        public Dictionary<string, double> SuggestedBudgetsByUUID { get; set; }
    }
}
