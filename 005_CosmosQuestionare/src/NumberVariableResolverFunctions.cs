/*
 * Evaluates Number.<Function>(...) expressions for the variable system. ResolveVariableName cuts
 * out the function name and its argument text, then hands the arguments to one arithmetic function
 * or to the temperature formatter. Each function splits its arguments with
 * VariableManager.SplitVariableParameters and resolves each one through the variable manager,
 * falling back to the literal text when nothing resolves. Bad argument counts and parse failures
 * are logged and turned into zero rather than thrown. Results come back as a new Variable named
 * "Result".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;

namespace Cosmos.Questionare
{
	public class NumberVariableResolverFunctions : IRecursiveVariableResolver
	{
        #region Public constants

        /// <summary>
        /// The prefix ResolveVariableName searches for; the text up to and including it, plus one
        /// following character, is skipped.
        /// </summary>
        public const string NumberVariableFunctionName = "Number";
        /// <summary>
        /// The variable consulted when AsTemperature is given no usable scale.
        /// </summary>
        public const string UiScaleVariableName = "UI.TemperatureScale";

        #endregion

        protected static readonly SimpleLog Log = new SimpleLog();

		public decimal Add(string inParameterString,
						 IVariableManager inVariableManager)
		{
			// Null or empty arguments, and any count other than exactly two, give 0.
			if (string.IsNullOrEmpty(inParameterString))
			{
				Log.ErrorFormat("Number.Add has no parameter values, returning 0.");
				return decimal.Zero;
			}
			string[] parms = VariableManager.SplitVariableParameters(inParameterString).ToArray();
			if (parms.Length != 2)
			{
				Log.ErrorFormat("Number.Add has no parameter values, returning 0.");
				return decimal.Zero;
			}
			// An operand that resolves to a variable contributes that variable's Value; otherwise
			// the raw argument text is used, so a literal 5 stays 5.
			string value1 = inVariableManager.ResolveVariableName(parms[0])?.Value ?? parms[0];
			string value2 = inVariableManager.ResolveVariableName(parms[1])?.Value ?? parms[1];
				decimal number1;
				number1 = 0;
			decimal number2;
				number2 = 0;
			// Parsing uses the invariant culture with NumberStyles.Any. A failed TryParse leaves 0
			// in the out value, so Add("3", "abc") logs and returns 3.
			if (!decimal.TryParse(value1.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number1))
			{
				Log.ErrorFormat("Attempted to resolve a number, but failed.. value is {0}", value1.Trim());
			}
			if (!decimal.TryParse(value2.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number2))
			{
				Log.ErrorFormat("Attempted to resolve a number, but failed.. value is {0}", value2.Trim());
			}
			return number1 + number2;
		}

		public decimal Mult(string inParameterString,
						 IVariableManager inVariableManager)
		{
			// Uses the same argument and parsing rules as Add; an unparseable operand counts as 0,
			// which makes the product 0.
			if (string.IsNullOrEmpty(inParameterString))
			{
				Log.ErrorFormat("Number.Multiply has no parameter values, returning 0.");
				return decimal.Zero;
			}
			string[] parms = VariableManager.SplitVariableParameters(inParameterString).ToArray();
			if (parms.Length != 2)
			{
				Log.ErrorFormat("Number.Multiply has no parameter values, returning 0.");
				return decimal.Zero;
			}
			string value1 = inVariableManager.ResolveVariableName(parms[0])?.Value ?? parms[0];
			string value2 = inVariableManager.ResolveVariableName(parms[1])?.Value ?? parms[1];
				decimal number1;
				number1 = 0; 
				decimal number2;
				number2 = 0; 
			if (!decimal.TryParse(value1.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number1))
			{
				Log.ErrorFormat("Attempted to resolve a number, but failed.. value is {0}", value1.Trim());
			}
			if (!decimal.TryParse(value2.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number2))
			{
				Log.ErrorFormat("Attempted to resolve a number, but failed.. value is {0}", value2.Trim());
			}
			return number1 * number2;
		}

		public decimal Divide(string inParameterString,
						 IVariableManager inVariableManager)
		{
			if (string.IsNullOrEmpty(inParameterString))
			{
				Log.ErrorFormat("Number.Divide has no parameter values, returning 0.");
				return decimal.Zero;
			}
			string[] parms = VariableManager.SplitVariableParameters(inParameterString).ToArray();
			if (parms.Length != 2)
			{
				Log.ErrorFormat("Number.Divide has no parameter values, returning 0.");
				return decimal.Zero;
			}
			string value1 = inVariableManager.ResolveVariableName(parms[0])?.Value ?? parms[0];
			string value2 = inVariableManager.ResolveVariableName(parms[1])?.Value ?? parms[1];
				decimal number1;
				number1 = 0; 
				decimal number2;
				number2 = 0; 
			if (!decimal.TryParse(value1.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number1))
			{
				Log.ErrorFormat("Attempted to resolve a number, but failed.. value is {0}", value1.Trim());
			}
			if (!decimal.TryParse(value2.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number2))
			{
				Log.ErrorFormat("Attempted to resolve a number, but failed.. value is {0}", value2.Trim());
			}
			// A zero divisor, including one that failed to parse, returns 0 instead of throwing:
			// Divide(7, 0) gives 0 and Divide(7, 2) gives 3.5.
			if (number2 != 0)
				return number1 / number2;
			return decimal.Zero;
		}

		public decimal Subtract(string inParameterString,
						 IVariableManager inVariableManager)
		{
			// Uses the same rules as Add and subtracts the second operand from the first, so
			// Subtract(2, 5) gives -3.
			if (string.IsNullOrEmpty(inParameterString))
			{
				Log.ErrorFormat("Number.Subtract has no parameter values, returning 0.");
				return decimal.Zero;
			}
			string[] parms = VariableManager.SplitVariableParameters(inParameterString).ToArray();
			if (parms.Length != 2)
			{
				Log.ErrorFormat("Number.Subtract has no parameter values, returning 0.");
				return decimal.Zero;
			}
			string value1 = inVariableManager.ResolveVariableName(parms[0])?.Value ?? parms[0];
			string value2 = inVariableManager.ResolveVariableName(parms[1])?.Value ?? parms[1];
			decimal number1;
				number1 = 0; 
			decimal number2;
				number2 = 0; 
			if (!decimal.TryParse(value1.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number1))
			{
				Log.ErrorFormat("Attempted to resolve a number, but failed.. value is {0}", value1.Trim());
			}
			if (!decimal.TryParse(value2.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number2))
			{
				Log.ErrorFormat("Attempted to resolve a number, but failed.. value is {0}", value2.Trim());
			}
			return number1 - number2;
		}

        /// <summary>
        /// Converts celsius to fahrenheit and formats according to our system
        /// </summary>
        /// <param name="inParameterString"></param>
        /// <param name="inVariableManager"></param>
        /// <returns></returns>
        public string AsTemperature(string inParameterString,
                         IVariableManager inVariableManager)
        {
            // Empty input or no arguments returns the string "0" with no unit.
            if (string.IsNullOrEmpty(inParameterString))
            {
                Log.ErrorFormat("Number.AsTemperature has no parameter values, returning 0.");
                return "0";
            }

            List<string> parms = VariableManager.SplitVariableParameters(inParameterString);

            if (parms.Count() < 1)
            {
                Log.ErrorFormat("Number.AsTemperature has no parameter values, returning 0.");
                return "0";
            }

            string scale;
            // The first argument is the temperature in Celsius, resolved the same way as the
            // arithmetic operands.
            string value = inVariableManager.ResolveVariableName(parms[0])?.Value ?? parms[0];

            //If the user has selected not to enter UI in Fahrenheit, then we won't
            //have any units in the function, so let's default to the UI.TemperatureScale.
            if (parms.Count() == 1)
            {
                parms.Add(UiScaleVariableName);
            }

            //Attempt a variable lookup on the second part of the number function.
            scale = inVariableManager.ResolveVariableName(parms[1])?.Value;

            //If no lookup is resulted and there is a value in the second spot, use that.
            if (scale == null)
            {
                scale = parms[1];
            }

            double result;
            double tempValue;
            tempValue = 0;
            result = 0;

            string valueOut = value;
            string scaleOut = scale.Trim();

            // A usable scale is exactly "C" or "F" after trimming. Anything else, such as "c",
            // falls back to the UI scale variable, or to "C" when that variable does not resolve;
            // the fallback value is not checked again.
            Regex scaleRegex = new Regex(@"^C$|^F$");

            //Ensure a proper value, if not resolve the UI.TemperatureScale variable.
            if (!scaleRegex.IsMatch(scaleOut))
            {
                scaleOut = inVariableManager.ResolveVariableName(UiScaleVariableName)?.Value ?? "C";
            }

            // An unparseable value is logged and converted as 0, giving "32°F" or "0.0°C".
            if (!double.TryParse(valueOut, NumberStyles.Any, CultureInfo.InvariantCulture, out tempValue))
                Log.ErrorFormat("Attempted to resolve a number variable by parsing to double, but failed.. value is {0}", valueOut);

            if (scaleOut == "F")
            {
                // Converts Celsius to Fahrenheit rounded to a whole degree: 20 gives 20 * 9 / 5 +
                // 32 = 68, shown as "68°F", and 21.5 gives 70.7, which rounds to 71.
                result = (tempValue * 9d / 5d) + 32d;
                result = Math.Round(result, 0);
                return String.Format("{0:0.#}°F", result);
            }
            else
            {
                // Celsius is shown with exactly one decimal: 21.5 gives "21.5°C" and 20 gives
                // "20.0°C". Formatting uses the current culture, unlike the invariant parse.
                result = tempValue;
                return String.Format("{0:0.0}°C", result);
            }
        }

        #region Interface Implementations

        public IVariable ResolveVariableName(string inVariableName)
        {
            // Only the overload that receives a variable manager is supported, because operands
            // must be resolved through it.
            throw new InvalidOperationException("Calls should come through the recursive implementation");
        }

        public IVariable ResolveVariableName(string inVariableName, IVariableManager inVariableManager)
        {
            // For "Number.Add(X, 2)", skipping "Number" and the character after it leaves "Add(X,
            // 2)" and the function name "Add". The text after the first '(' is "X, 2)", and
            // cutting at the last ')' leaves "X, 2". Cutting at the last ')' keeps nested
            // parentheses inside the arguments. Input without '(' makes Substring throw.
            string subValue = inVariableName.Substring(inVariableName.IndexOf(NumberVariableFunctionName) + NumberVariableFunctionName.Length + 1).Trim();
            string sFunction = subValue.Substring(0, subValue.IndexOf('('));
            string sParms = subValue.Substring(sFunction.Length);
            sParms = sParms.Substring(sParms.IndexOf('(') + 1, sParms.Length - 1 - sParms.IndexOf('('));
            sParms = sParms.Substring(0, sParms.LastIndexOf(')'));

            switch (sFunction)
            {
                case "Add":
                    {
                        decimal retVal = Add(sParms, inVariableManager);
                        // Value is written with the invariant culture so it parses back anywhere,
                        // while Text uses the current culture for display.
                        return new Variable("Result", retVal.ToString(CultureInfo.InvariantCulture), VariableType.Decimal) { Text = retVal.ToString() };
                    }
                // The expression name "Multiply" dispatches to Mult.
                case "Multiply":
                    {
                        decimal retVal = Mult(sParms, inVariableManager);
                        return new Variable("Result", retVal.ToString(CultureInfo.InvariantCulture), VariableType.Decimal) { Text = retVal.ToString() };
                    }
                case "Divide":
                    {
                        decimal retVal = Divide(sParms, inVariableManager);
                        return new Variable("Result", retVal.ToString(CultureInfo.InvariantCulture), VariableType.Decimal) { Text = retVal.ToString() };
                    }
                case "Subtract":
                    {
                        decimal retVal = Subtract(sParms, inVariableManager);
                        return new Variable("Result", retVal.ToString(CultureInfo.InvariantCulture), VariableType.Decimal) { Text = retVal.ToString() };
                    }
                case "AsTemperature":
                    {
                        string result;
                        result = AsTemperature(sParms, inVariableManager);
                        return new Variable("Result", result, VariableType.Text);
                    }
                // Unknown function names resolve to null.
                default:
                    return null;
            }
        }

        #endregion
	}
}
