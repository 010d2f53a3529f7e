using System;
using System.Linq;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    /// <summary>
    /// A resolver class for date/time related variable functions.
    /// </summary>
    public class DateTimeVariableResolverFunctions: IRecursiveVariableResolver
    {
         /// <summary>
        /// Static instance of the log for messages.
        /// </summary>
        protected static readonly SimpleLog Log = new SimpleLog();

        /// <summary>
        /// The "variable name" to use in a token.
        /// </summary>
        public const string DateTimeVariableName = "DateTime";

        /// <summary>
        /// Handle a call to DateTime.Add
        /// </summary>
        /// <param name="inParameterString">The string of paramters from a variable</param>
        /// <param name="inVariableManager">The variable manager.</param>
        /// <param name="multiplier">The multiplier which determines addition or substraction.</param>
        /// <returns>The result of the call</returns>
        public string Add(string inParameterString, IVariableManager inVariableManager, double multiplier)
        {
            // Missing or too few parameters return the current local time in the culture's default
            // format, not in DateTimeFormat.
            if (string.IsNullOrEmpty(inParameterString))
            {
                Log.ErrorFormat("DateTime.Add has no parameter values, returning NOW {0}", DateTime.Now);
                return DateTime.Now.ToString();
            }

            var parameters = VariableManager.SplitVariableParameters(inParameterString).ToArray();

            if (parameters.Length < 2)
            {
                Log.ErrorFormat("DateTime.Add has invalid parameter values, returning NOW {0}", DateTime.Now );
                return DateTime.Now.ToString();
            }

            // Each parameter can be a variable name or a literal; if the name does not resolve,
            // the literal text is used.
            var dateVal = inVariableManager.ResolveVariableName(parameters[0])?.Value ?? parameters[0];

            DateTime startDate = DateTime.Now;
            if(!DateTime.TryParse(dateVal.Trim(), out startDate))
            {
                startDate = DateTime.Now;
                Log.ErrorFormat("Invalid date specified, defaulting to now. {0}", parameters[0].Trim());
            }

            double amount = 0;
            if(parameters.Length >= 2)
            {
                // An amount that cannot be parsed stays 0, so the start date comes back unchanged.
                if (!double.TryParse((inVariableManager.ResolveVariableName(parameters[1])?.Value ?? parameters[1]).Trim(), out amount))
                {
                    Log.ErrorFormat("Invalid date specified, defaulting to now. {0}", parameters[1].Trim());
                }
            }

            DateTimeOperationPart part = DateTimeOperationPart.Day;
            if (parameters.Length >= 3)
            {
                // A part name that cannot be parsed leaves part at its default value, which may
                // not be Day because TryParse overwrites the out value when it fails.
                Enum.TryParse((inVariableManager.ResolveVariableName(parameters[2])?.Value ?? parameters[2]).Trim(), out part);
            }

            // multiplier is 1 for Add and -1 for Subtract, e.g. Subtract(date|2|Day) gives the
            // date minus 2 days.
            var resultDate = Add(startDate, multiplier * amount, part);

            var formatString = DateTimeQuestionareQuestion.DateTimeFormat;
            if (parameters.Count() > 3)
            {
                // An optional fourth parameter gives the output format; a format that resolves
                // through a variable is not trimmed.
                formatString = inVariableManager.ResolveVariableName(parameters[3])?.Value ?? parameters[3].Trim();
            }

            return resultDate.ToString(formatString);
        }

        /// <summary>
        /// Handle a call to DateTime.Format
        /// </summary>
        /// <param name="inParameterString">The string of paramters from a variable</param>
        /// <param name="inVariableManager">The variable manager.</param>
        /// <returns>The result of the call</returns>
        public string Format(string inParameterString, IVariableManager inVariableManager)
        {
            if (string.IsNullOrEmpty(inParameterString))
            {
                Log.ErrorFormat("DateTime.Format has no parameter values, returning returning empty string");
                return "";
            }

            // Format splits on '|' directly and needs exactly two parts: date and format.
            var parameters = inParameterString.Split('|');

            if (parameters.Length != 2)
            {
                Log.ErrorFormat("DateTime.Format has invalid parameter values, returning empty string");
                return "";
            }

            var dateVar = inVariableManager.ResolveVariableName(parameters[0]);
            DateTime startDate = DateTime.Now;
            if (dateVar == null)
            {
                if(!DateTime.TryParse(parameters[0].Trim(), out startDate))
                {
                    startDate = DateTime.Now;
                    Log.ErrorFormat("Invalid date specified, defaulting to now. {0}", parameters[0].Trim());
                }
            }
            else
            {
                if(!DateTime.TryParse(dateVar.Value.Trim(), out startDate))
                {
                    startDate = DateTime.Now;
                    Log.ErrorFormat("Invalid date specified, defaulting to now. {0}", dateVar.Value.Trim());
                }
            }

            var formatVar = inVariableManager.ResolveVariableName(parameters[1]);
            string formatString = "yyyy-MM-dd";
            if (formatVar == null)
            {
                formatString = parameters[1].Trim();
            }
            else
            {
                formatString = formatVar.Value.Trim();
            }

            return startDate.ToString(formatString);
        }

        /// <summary>
        /// Adds (or subtracts) an amount to a date.
        /// </summary>
        /// <param name="inDate">The date.</param>
        /// <param name="inAmount">The amount.</param>
        /// <param name="inPart">The part of the date to adjust (hour, minute, day, etc.</param>
        /// <returns>The adjusted date.</returns>
        public DateTime Add(DateTime inDate, double inAmount, DateTimeOperationPart inPart)
        {
            DateTime d = inDate;
            switch (inPart)
            {
                case DateTimeOperationPart.Second:                    
                    d = inDate.AddSeconds(inAmount);
                    break;
                case DateTimeOperationPart.Minute:
                    d = inDate.AddMinutes(inAmount);
                    break;
                case DateTimeOperationPart.Hour:
                    d = inDate.AddHours(inAmount);
                    break;
                case DateTimeOperationPart.Day:
                    d = inDate.AddDays(inAmount);
                    break;
                case DateTimeOperationPart.Month:
                    // Months and years are cut to whole numbers, so 1.9 months adds 1 month.
                    d = inDate.AddMonths((int)(inAmount));
                    break;
                case DateTimeOperationPart.Year:
                    d = inDate.AddYears((int)(inAmount));
                    break;
            }

            return d;
        }

        /// <summary>
        /// Resolve a variable
        /// </summary>
        /// <param name="inVariableName">The variable name</param>
        /// <returns>The resolved variable or null if the variable could not be resolved</returns>
        public IVariable ResolveVariableName(string inVariableName)
        {
            throw new System.InvalidOperationException("Calls should come through the recursive implementation");
        }

        /// <summary>
        /// Recursively attempts to resolve the specified variable
        /// </summary>
        /// <param name="inVariableName">The name of the variable to resolve</param>
        /// <param name="inVariableManager">The variable manager from which to start variable resolution</param>
        /// <returns>An IVariable instance if the variable could be resolved; otherwise returns null.</returns>
        public IVariable ResolveVariableName(string inVariableName, IVariableManager inVariableManager)
        {
            // Takes the text after "DateTime" plus one separator character, e.g.
            // "DateTime.Add(x|1|Day)" becomes "Add(x|1|Day)". Throws if the name ends right after
            // "DateTime".
            string variableName = inVariableName.Substring(inVariableName.IndexOf(DateTimeVariableName) + DateTimeVariableName.Length + 1);

            int parameterStartPosition = variableName.IndexOf('(');
            if (parameterStartPosition > -1)
            {
                string functionName = variableName.Substring(0, parameterStartPosition);

                string parameters = variableName.Substring(functionName.Length);
                // Keeps the text between the first '(' and the last ')', so nested parentheses
                // inside the arguments are preserved.
                parameters = parameters.Substring(parameters.IndexOf('(') + 1, parameters.Length - 1 - parameters.IndexOf('('));
                parameters = parameters.Substring(0, parameters.LastIndexOf(')'));

                string result;

                switch (functionName)
                {
                    case "Add":
                        result = Add(parameters, inVariableManager, 1);
                        return new Variable("Result", result, VariableType.DateTime);
                    case "Subtract":
                        result = Add(parameters, inVariableManager, -1);
                        return new Variable("Result", result, VariableType.DateTime);
                    case "StartOfDayAtStore":
                        // Today's date in the context time zone, not the server's time zone,
                        // formatted as yyyy-MM-dd.
                        var now = System.TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.UtcNow, inVariableManager.ContextTimeZone);
                        return new Variable("Result", now.Date.ToString("yyyy-MM-dd"), VariableType.DateTime);
                    case "Format":
                        result = Format(parameters, inVariableManager);
                        return new Variable("Result", result, VariableType.Text);
                }
            }

            // Names without parentheses, or with an unknown function name, resolve to null.
            return null;
        }        
    }
}
