/*
 * Publishing rule that compares a left-side and a right-side variable with a
 * ConditionalStepRuleComparisonType operator. The operator is stored as its integer value and both
 * variables as strings, all in attributes on the current element after the base rule's content.
 * Setting any of the three properties raises a property-changed notification, but DoReadXml
 * assigns the fields directly and raises none. The protected helpers test one left variable
 * against a list of right variables and require the test to hold for every one; the comparer
 * matches rules with the same operator and variable strings.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cosmos.Questionare.PublishingRules
{
    public class StoreVariable : PublishingRuleBase, IPublishingRule
    {
        protected ConditionalStepRuleComparisonType _operatorType;
        private string _leftSideVariable;
        private string _rightSideVariable;

        public virtual ConditionalStepRuleComparisonType OperatorType
        {
            get
            {
                return this._operatorType;
            }
            set
            {
                this._operatorType = value;
                this.RaisePropertyChangedEvent("OperatorType");
            }
        }

        public StoreVariable()
        {
        }

        public string LeftSideVariable
        {
            get { return this._leftSideVariable; }
            set
            {
                this._leftSideVariable = value;
                this.RaisePropertyChangedEvent("LeftSideVariable");
            }
        }

        public string RightSideVariable
        {
            get { return this._rightSideVariable; }
            set
            {
                this._rightSideVariable = value;
                this.RaisePropertyChangedEvent("RightSideVariable");
            }
        }

        /// <summary>
        /// Returns true only when the left answer equals every right variable's Value, so an empty
        /// list returns true. The flag passed to IsAnswerEqualTo is true only at the
        /// WorkFlowRuleStage.Run stage.
        /// </summary>
        protected bool IsEqual(IVariable inLeftVariable, List<IVariable> inRightVariables, WorkFlowRuleStage inStage)
        {
            foreach (IVariable rightVariable in inRightVariables)
            {
                if (!inLeftVariable.IsAnswerEqualTo(rightVariable.Value, inStage == WorkFlowRuleStage.Run))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same all-must-pass rule as IsEqual but with IsAnswerLessThan; the first failing right
        /// variable returns false and the rest are not checked.
        /// </summary>
        protected bool IsLessThan(IVariable inLeftVariable, List<IVariable> inRightVariables, WorkFlowRuleStage inStage)
        {

            foreach (IVariable rightVariable in inRightVariables)
            {
                if (!inLeftVariable.IsAnswerLessThan(rightVariable.Value, inStage == WorkFlowRuleStage.Run))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Mirrors IsLessThan with IsAnswerGreaterThan, including true for an empty list.
        /// </summary>
        protected bool IsGreaterThan(IVariable inLeftVariable, List<IVariable> inRightVariables, WorkFlowRuleStage inStage)
        {

            foreach (IVariable rightVariable in inRightVariables)
            {
                if (!inLeftVariable.IsAnswerGreaterThan(rightVariable.Value, inStage == WorkFlowRuleStage.Run))
                {
                    return false;
                }
            }
            return true;
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);
            // The operator is written as its number, e.g. GreaterThan as "2", and parsed back with
            // int.Parse in DoReadXml.
            writer.WriteAttributeString("OperatorType", ((int)this._operatorType).ToString());
            writer.WriteAttributeString("LeftVariable", this._leftSideVariable);
            writer.WriteAttributeString("RightVariable", this._rightSideVariable);
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            // Reads attributes at the reader's current position without advancing it. int.Parse
            // throws if OperatorType is missing or not numeric, and the number is cast to the enum
            // without a range check.
            this._operatorType = (ConditionalStepRuleComparisonType)(int.Parse(reader.GetAttribute("OperatorType")));
            this._leftSideVariable = reader.GetAttribute("LeftVariable");
            this._rightSideVariable = reader.GetAttribute("RightVariable");
        }

        /// <summary>
        /// A fresh comparer on every get; the setter throws.
        /// </summary>
        public override IEqualityComparer<IPublishingRule> Comparer { get => new TStoreVariableComparer(); set => throw new NotImplementedException(); }
    }

    public class TStoreVariableComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            if (x.GetType() == typeof(StoreVariable) && y.GetType() == typeof(StoreVariable))
            {
                StoreVariable specificStoreVariableX = (StoreVariable)x;
                StoreVariable specificStoreVariableY = (StoreVariable)y;
                // Strings compare ordinally, null matching null, and the operator must match too.
                return specificStoreVariableX.LeftSideVariable == specificStoreVariableY.LeftSideVariable
                    && specificStoreVariableX.OperatorType == specificStoreVariableY.OperatorType
                    && specificStoreVariableX.RightSideVariable == specificStoreVariableY.RightSideVariable;
            }
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            if (h.GetType() == typeof(StoreVariable))
            {
                StoreVariable specificStoreVariable = (StoreVariable)h;
                unchecked
                {
                    // The 17/31 scheme makes the hash position-sensitive, so swapping left and
                    // right variables usually changes it, just as it changes Equals; a null string
                    // adds 0.
                    int hash = 17;
                    hash = hash * 31 + (specificStoreVariable.LeftSideVariable == null ? 0 : specificStoreVariable.LeftSideVariable.GetHashCode());
                    hash = hash * 31 + specificStoreVariable.OperatorType.GetHashCode();
                    hash = hash * 31 + (specificStoreVariable.RightSideVariable == null ? 0 : specificStoreVariable.RightSideVariable.GetHashCode());
                    return hash;
                }
            }
            return h.GetHashCode();
        }

    }
}
