using System;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    public interface IReportedResult : System.Xml.Serialization.IXmlSerializable
    {
        /// <summary>
        /// This is normally the Id through which to find the result in a collection of results.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// This is the Id of element whose Results this has been generated for.
        /// </summary>
        Guid SourceElementId { get; }

        /* the fields below are standard and are used to compile the report */

        DateTime? DateStarted { get; set; }
        /// <summary>
        /// Local times are kept next to UTC times, which are converted with the context time zone.
        /// </summary>
        DateTime? DateFinished { get; set; }

        DateTime? DateStartedUtc { get; set; }
        DateTime? DateFinishedUtc { get; set; }

        int NumberOfQuestionsPassed { get; }
        int NumberOfQuestionsFailed { get; }
        int TotalNumberOfQuestions { get; }
        int TotalNumberOfQuestionsAnswered { get; }
        ResultType Type { get; }
        string Name { get; }
        string Description { get; }
        string Value { get; }
        string QuestionType { get; }
        string PlatformAnsweredOn { get; }
        string AnswerSource { get; }

        /// <summary>
        /// The score as a share is TotalScore over TotalPossibleScore, for example 7 of 10 gives 70
        /// percent.
        /// </summary>
        decimal TotalScore { get; }
        decimal TotalPossibleScore { get; }
        string ScoringCategory { get; }
        int ReportingCategory { get; }

        /// <summary>
        /// the overall result of the question result. by default if pass and fail scores are 100% pass then it passes, otherwise false.
        /// </summary>
        QuestionareQuestionAnswerStatus AnswerStatus { get; }

        /// <summary>
        /// The list of the results of all the child elements. this can be a step, a question
        /// </summary>
        List<IReportedResult> Reports { get; }

        /// <summary>
        /// This returns the result of an element with Inid as its sourceelementid.
        /// </summary>
        IReportedResult FindResult(Guid inId);

        /// <summary>
        /// Null for the top level result.
        /// </summary>
        Guid? ParentId { get; }
    }
}
