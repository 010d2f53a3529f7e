/*
 * Evaluates conditional expressions of the form If.Function(left|right|whenTrue|whenFalse) and
 * returns one of two values, depending on how left compares with right. ResolveVariableName(name,
 * manager) takes the function name and the parameter text out of the call. It dispatches to one of
 * six comparison methods and wraps the chosen text in a Variable named Result. Each comparison
 * method goes through DoCompare. DoCompare splits the parameters with
 * VariableManager.SplitVariableParameters and resolves every parameter back through the manager,
 * so operands and results can be variables or nested function calls. It then compares the two
 * sides with CompareVariableOrValue.
 */
using System;
using System.Linq;
using Cosmos.Questionare.Interfaces;

namespace Cosmos.Questionare
{
    public  class IfVariableResolverFunctions : IRecursiveVariableResolver, IVariableResolver
    {
        /// <summary>
        /// Root name under which VariableManager registers this resolver. ResolveVariableName also
        /// uses its length to skip past it to the function name.
        /// </summary>
        public const string IfVariableFunctionName = "If";

        protected static readonly SimpleLog Log = new SimpleLog();

        
        /// <summary>
        /// Returns the third parameter when both sides compare equal, otherwise the fourth. The
        /// other five comparison methods differ only in the test they apply to the sign from
        /// DoCompare. For example, with 5|5.0|Yes|No the decimal comparison gives 0, so Equal
        /// returns Yes and NotEqual returns No.
        /// </summary>
        public string Equal(string inParameterString, IVariableManager inVariableManager)
        {
            string trueValue, falseValue;
            int result = this.DoCompare(inParameterString, inVariableManager, out trueValue, out falseValue);
            if (result == 0)
            {
                return trueValue;
            }
            return falseValue;
        }
        public string GreaterThanOrEqual(string inParameterString, IVariableManager inVariableManager)
        {
            string trueValue, falseValue;
            int result = this.DoCompare(inParameterString, inVariableManager, out trueValue, out falseValue);
            if (result >= 0)
            {
                return trueValue;
            }
            return falseValue;
        }

        public string LessThanOrEqual(string inParameterString, IVariableManager inVariableManager)
        {
            string trueValue, falseValue;
            int result = this.DoCompare(inParameterString, inVariableManager, out trueValue, out falseValue);
            if (result <= 0)
            {
                return trueValue;
            }
            return falseValue;
        }

        /// <summary>
        /// Uses the resolved variable's Value when one was found and the raw parameter text
        /// otherwise. Both are trimmed, so spaces around the pipes do not affect comparisons or
        /// results.
        /// </summary>
        public string GetValue(string value, IVariable variable)
        {
            string leftVal = variable == null ? value : variable.Value;
            return leftVal.Trim();
        }

        /// <summary>
        /// Compares numerically when both sides parse as decimals, so 10 is greater than 9 even
        /// though the text 10 sorts before 9. If either side is not a number, as with 10 against
        /// abc, the strings are compared under the current culture. The result is negative, zero or
        /// positive.
        /// </summary>
        public int CompareVariableOrValue(string leftValue, IVariable leftVar, string rightValue, IVariable rightVar)
        {
            var leftVal = GetValue(leftValue, leftVar);
            var rightVal = GetValue(rightValue, rightVar);
            decimal leftValueAsDec, rightValueAsDec;
            if (decimal.TryParse(leftVal, out leftValueAsDec) && decimal.TryParse(rightVal, out rightValueAsDec))
            {
                return leftValueAsDec.CompareTo(rightValueAsDec);                
            }            
            int leftValueAsInt, rightValueAsInt;
            if (Int32.TryParse(leftVal, out leftValueAsInt) && Int32.TryParse(rightVal, out rightValueAsInt))
            {
                return leftValueAsInt.CompareTo(rightValueAsInt);
            }
            return string.Compare(leftVal, rightVal);
        }

        /// <summary>
        /// Returns the sign of the comparison and hands back the two candidate results through the
        /// out parameters, which start as empty strings.
        /// </summary>
        private int DoCompare(string inParameterString, IVariableManager inVariableManager, out string trueValue, out string falseValue)
        {
            trueValue = string.Empty;
            falseValue = string.Empty;

            // With no parameters, or fewer than four, both candidates stay empty and 0 is
            // returned, so every comparison method yields an empty string. Parameters beyond the
            // fourth are ignored.
            if (string.IsNullOrEmpty(inParameterString))
            {
                Log.ErrorFormat("If.Equal has no parameter values, returning empty string");
                return 0;
            }

            //splits the parameters
            string[] parameters = VariableManager.SplitVariableParameters(inParameterString).ToArray();

            if (parameters.Length < 4)
            {
                Log.ErrorFormat("If.Equal should have 4 parameters, returning empty string");
                return 0;
            }

            //resolves each parameter as a variable, null if not found
            IVariable leftVar = inVariableManager.ResolveVariableName(parameters[0]);
            IVariable rightVar = inVariableManager.ResolveVariableName(parameters[1]);
            IVariable trueVar = inVariableManager.ResolveVariableName(parameters[2]);
            IVariable falseVar = inVariableManager.ResolveVariableName(parameters[3]);

            //compares both
            var compare = this.CompareVariableOrValue(parameters[0], leftVar, parameters[1], rightVar);

            // A parameter that does not resolve to a variable is used as literal text. So
            // If.GreaterThan(Score|5|Pass|Fail) with Score holding 7 returns Pass, or the value of
            // a variable named Pass if one exists.
            trueValue = this.GetValue(parameters[2], trueVar);
            falseValue = this.GetValue(parameters[3], falseVar);
            
            return compare;
        }

        #region IRecursiveVariableResolver Members

        public string NotEqual(string inParameterString, IVariableManager inVariableManager)
        {
            string trueValue, falseValue;
            int result = this.DoCompare(inParameterString, inVariableManager, out trueValue, out falseValue);
            if (result != 0)
            {
                return trueValue;
            }
            return falseValue;
        }

        public string GreaterThan(string inParameterString, IVariableManager inVariableManager)
        {
            string trueValue, falseValue;
            int result = this.DoCompare(inParameterString, inVariableManager, out trueValue, out falseValue);
            if (result > 0)
            {
                return trueValue;
            }
            return falseValue;
        }

        public string LessThan(string inParameterString, IVariableManager inVariableManager)
        {
            string trueValue, falseValue;
            int result = this.DoCompare(inParameterString, inVariableManager, out trueValue, out falseValue);
            if (result < 0)
            {
                return trueValue;
            }
            return falseValue;
        }
        /// <summary>
        /// Reached only by direct calls: VariableManager detects IRecursiveVariableResolver and
        /// calls the two-argument overload instead.
        /// </summary>
        public IVariable ResolveVariableName(string inVariableName)
        {
            throw new InvalidOperationException("Calls should come through the recursive implementation");
            
        }

        /// <summary>
        /// For If.LessThan(Age|18|Minor|Adult), skipping If and one separator gives
        /// LessThan(Age|18|Minor|Adult). The text before the first parenthesis is LessThan, and the
        /// rest with its parentheses trimmed is Age|18|Minor|Adult.
        /// </summary>
        public IVariable ResolveVariableName(string inVariableName, IVariableManager inVariableManager)
        {
            string ifFunction = inVariableName.Substring(inVariableName.IndexOf(IfVariableFunctionName) + IfVariableFunctionName.Length + 1).Trim();
            string functionName = ifFunction.Substring(0, ifFunction.IndexOf('('));
            string parameters = ifFunction.Substring(functionName.Length);
            parameters = parameters.TrimStart(new char[] { '(' });
            parameters = parameters.TrimEnd(new char[] { ')' });

            // Names match case-insensitively, so equal and EQUAL select the same branch.
            switch (functionName.ToLower())
            {
                case "equal":
                    {
                        string value = this.Equal(parameters, inVariableManager);
                        // The result Variable is created here and is not added to any variable
                        // list.
                        return new Variable("Result", value.Trim()) { Text = value.ToString() };
                    }
                case "notequal":
                    {
                        string value = this.NotEqual(parameters, inVariableManager);
                        return new Variable("Result", value.Trim()) { Text = value.ToString() };
                    }
                case "greaterthanorequal":
                    {
                        string value = this.GreaterThanOrEqual(parameters, inVariableManager);
                        return new Variable("Result", value.Trim()) { Text = value.ToString() };
                    }
                case "lessthanorequal":
                    {
                        String value = this.LessThanOrEqual(parameters, inVariableManager);
                        return new Variable("Result", value.Trim() ) { Text = value.ToString() };
                    }
                case "greaterthan":
                    {
                        var value = this.GreaterThan(parameters, inVariableManager);
                        return new Variable("Result", value.Trim()) { Text = value.ToString() };
                    }
                case "lessthan":
                    {
                        var value = this.LessThan(parameters, inVariableManager);
                        return new Variable("Result", value.Trim()) { Text = value.ToString() };
                    }
            }

            // An unknown function name gives null, which the manager passes back as an unresolved
            // name.
            return null;
        }

        #endregion
    }
}
