using System;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    /// <summary>
    /// The step's failed and passed validation results; the handler sets Cancel to refuse the move.
    /// </summary>
    public class QuestionareWorkFlowValidationArgs : EventArgs
    {
        public List<ValidationResult> FailureResults { get; set; }
        public List<ValidationResult> PassedResults { get; set; }
        public bool Cancel { get; set; }
    }
}
