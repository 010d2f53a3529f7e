/*
 * Resolves scoring settings for a questionnaire element by inheritance: the element's own value
 * wins when set, otherwise the first parent in the list with a non-null value, otherwise a fixed
 * default. The list is searched in its given order, so the caller sets precedence.
 */
namespace Cosmos.Questionare
{
    using Cosmos.Questionare;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;

    public  class ReportedElementHelper
    {
        public static bool GetScoringEnabled(bool? inSourceValue, List<IReportedElement> inParentScoreElements)
        {
            // Stays true when neither the source nor any parent sets a value, including a null or
            // empty parent list.
            var tempScoringEnabled = true;

            if (inSourceValue == null && inParentScoreElements != null)
            {
                foreach (var aParentElement in inParentScoreElements)
                {
                    if ((aParentElement.ScoringEnabled) != null)
                    {
                        tempScoringEnabled = aParentElement.ScoringEnabled.Value;
                        // Only the first parent with a value counts; for example, parents with
                        // null, false, true give false.
                        break;
                    }
                }
            }
            else if (inSourceValue != null)
            {
                tempScoringEnabled = inSourceValue.Value;
            }

            return tempScoringEnabled;
        }
        public static decimal GetDefaultQuestionValue(decimal? QuestionValue, List<IReportedElement> inParentScoreElements)
        {
            // Zero is returned when nothing supplies a value, so an unset score looks the same as
            // an explicit 0.
            decimal tempValue = 0;
            if (QuestionValue != null)
            {
                tempValue = QuestionValue.Value;
            }
            else if (inParentScoreElements != null)
            {
                foreach (var aParentElement in inParentScoreElements)
                {
                    if ((aParentElement.DefaultQuestionScore) != null)
                    {
                        tempValue = aParentElement.DefaultQuestionScore.Value;
                        break;
                    }
                }
            }

            return tempValue;
        }

        public static decimal GetScoreStartsAt(decimal? inScoreStartsAt, List<IReportedElement> inParentScoreElements)
        {
            // Same lookup as the question value: own setting, then the first parent's
            // ScoreStartsAt, else 0.
            decimal tempValue = 0;
            if (inScoreStartsAt != null)
            {
                tempValue = inScoreStartsAt.Value;
            }
            else if (inParentScoreElements != null)
            {
                foreach (var aParentElement in inParentScoreElements)
                {
                    if ((aParentElement.ScoreStartsAt) != null)
                    {
                        tempValue = aParentElement.ScoreStartsAt.Value;
                        break;
                    }
                }
            }

            return tempValue;
        }
    }
}
