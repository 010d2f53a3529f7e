using System;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    /* purpose
     * - to expose methods to get the report of a questionare element (step and question);
     */

    public interface IReportedElement
    {
        /// <summary>
        /// Parents are passed down so settings such as scoring can be inherited from the steps
        /// above.
        /// </summary>
        IReportedResult CalculateReport(List<IReportedElement> inParentScoreElements);
        Guid ScoreResultId { get; }
        /// <summary>
        /// Null means the setting is taken from the parent element.
        /// </summary>
        bool? ScoringEnabled { get; set; }
        decimal? ScoreStartsAt { get; set; }
        decimal? DefaultQuestionScore { get; set; }
    }
}
