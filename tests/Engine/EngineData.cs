/*
 * Builds workflows for the engine tests from the opening questionnaire XML kept under
 * stubs/CalsaRoServer/data, and passes them through ZipHelper in both directions. The static
 * constructor sets the global ServiceLocator before any member runs, so every test that touches
 * EngineData shares that resolver. Question finds a question by name across all steps. The Answer
 * helpers only set proposed answers, which the workflow commits on Next.
 */
using System;
using System.IO;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.XForms;
using Cosmos.Questionare;
using Cosmos.Questionare.Utility;

namespace CalsaRo.Tests.Engine
{
    /// <summary>
    /// Reads and writes a workflow through the app's ZipHelper (writing gives the unzipped XML),
    /// starting from the questionnaire the server stand-in serves.
    /// </summary>
    static class EngineData
    {
        static EngineData()
        {
            // Only ITimeZoneManager resolves. Asking for any other type throws
            // InvalidOperationException carrying the type's name, so an unexpected dependency
            // fails at once.
            ServiceLocator.SetResolver(t => t == typeof(ITimeZoneManager) ? new TimeZoneManager() : throw new InvalidOperationException(t.Name));
        }

        public static string OpeningXml()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder one parent at a time until the stubs folder
            // holds the file.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "CalsaRoServer", "data", "opening.xml")))
                dir = dir.Parent;
            return File.ReadAllText(Path.Combine(dir.FullName, "stubs", "CalsaRoServer", "data", "opening.xml"));
        }

        public static QuestionareWorkFlow Load() => Read(OpeningXml());

        static readonly ZipHelper Zip = new ZipHelper();

        public static QuestionareWorkFlow Read(string xml) => Zip.WorkFlowFromString(xml);

        /// <summary>
        /// Unzipping the written string gives plain XML, which Read accepts again, so tests can
        /// compare Write(Read(x)) with x.
        /// </summary>
        public static string Write(QuestionareWorkFlow workFlow) => Zip.UnzipString(Zip.WorkFlowToString(workFlow));

        public static T Question<T>(this QuestionareWorkFlow workFlow, string name) where T : QuestionareQuestion
        {
            // Searches steps in AllSteps order, sub-steps included, and returns the first match. A
            // wrong T throws InvalidCastException from the cast.
            foreach (IQuestionareStep step in workFlow.Questionare.AllSteps())
                if (step.Questions.TryGetValue(name, out QuestionareQuestion question))
                    return (T)question;
            throw new ArgumentException(name);
        }

        /// <summary>Answers the Kitchen step so that it is valid and needs no deep clean.</summary>
        public static void AnswerKitchen(this QuestionareWorkFlow workFlow, string clean = "Yes")
        {
            var kitchenClean = workFlow.Question<MultiChoiceQuestionareQuestion>("Kitchen clean");
            kitchenClean.ProposedAnswer = kitchenClean.Options[clean];
            workFlow.Question<FreeTextQuestionareQuestion>("Staff on shift").ProposedAnswer = "3";
            var cleaning = workFlow.Question<MultiAnswerQuestionareQuestion>("Cleaning done");
            cleaning.ProposedAnswers.Add(cleaning.Options["Floors"]);
        }

        public static void AnswerDelivery(this QuestionareWorkFlow workFlow, string chillerTemp)
        {
            workFlow.Question<DateTimeQuestionareQuestion>("Delivery time").ProposedAnswer = new DateTime(2024, 5, 13, 7, 30, 0);
            workFlow.Question<TemperatureProbeQuestionareQuestion>("Chiller temp").ProposedAnswer = chillerTemp;
        }
    }
}
