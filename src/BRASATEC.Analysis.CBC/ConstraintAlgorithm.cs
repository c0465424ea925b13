/*
 * Base class for algorithms that impose constraints on a utility vector, with factories that pick
 * the subclass from the variable coding method. The factories fill in the model, the attribute and
 * level counts, the variable count and, in the overload that takes them, the constraints. They
 * then read ConstraintCheck and throw its text if it is not empty, so a subclass can reject a
 * setup once those fields are known. Constrain(double[]) applies the stored constraints through
 * the abstract overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRASATEC.Data;
using BRASATEC.Data.Conjoint;
using BRASATEC.Data.CBC;

namespace BRASATEC.Analysis.CBC
{
    public abstract class ConstraintAlgorithm
    {
        protected readonly int MAXTRIES = 10000;
        /// <summary>
        /// Defaults to 0.0001; read and set through TyingOffsetValue.
        /// </summary>
        protected double dTyingOffsetValue = 0.0001;
        protected IAttributeModel model;
        protected int iNumAttributes;
        protected int[] aiNumLevels;
        protected int iNumVariables;

        /// <summary>
        /// Stays null when the algorithm is built by the factory overload without constraints.
        /// </summary>
        protected Constraint[] aoConstraints = null;

        /// <summary>
        /// Read by the factories after every field is set; a non-empty result becomes the message
        /// of the exception they throw.
        /// </summary>
        public abstract string ConstraintCheck
        {
            get;
        }

        public double TyingOffsetValue
        {
            get
            {
                return dTyingOffsetValue;
            }
            set
            {
                dTyingOffsetValue = value;
            }
        }

        public abstract double[] Constrain(IEnumerable<Constraint> constraints, double[] adUtils);

        /// <summary>
        /// Passes the constraints stored by the factory, which is null for an algorithm from the
        /// first factory overload.
        /// </summary>
        public double[] Constrain(double[] adUtils)
        {
            return Constrain(aoConstraints, adUtils);
        }

        /// <summary>
        /// Effects, Dummy and DummyFull each map to their own subclass, and any other coding
        /// throws. Level counts are copied from the model at creation, so later model changes do
        /// not reach aiNumLevels.
        /// </summary>
        public static ConstraintAlgorithm CreateConstraintAlgorithm(VariableCodingMethod varcoding, IAttributeModel model, int iNumVariables)
        {
            ConstraintAlgorithm algorithm = null;
            switch (varcoding)
            {
                case VariableCodingMethod.Effects:
                    algorithm = new EffectsConstraintAlgorithm();
                    break;
                case VariableCodingMethod.Dummy:
                    algorithm = new DummyConstraintAlgorithm();
                    break;
                case VariableCodingMethod.DummyFull:
                    algorithm = new DummyFullConstraintAlgorithm();
                    break;
                default:
                    throw new Exception("A constraint algorithm cannot be created for the specified variable coding.");
            }

            if (algorithm != null)
            {
                algorithm.model = model;
                algorithm.iNumAttributes = model.AttributeCount;
                algorithm.aiNumLevels = new int[model.AttributeCount];
                for (int i = 0; i < model.AttributeCount; i++)
                {
                    algorithm.aiNumLevels[i] = model.GetAttributeLevelCount(i);
                }
                algorithm.iNumVariables = iNumVariables;
                string check = algorithm.ConstraintCheck;
                if (!string.IsNullOrEmpty(check))
                {
                    throw new Exception(check);
                }
            }
            return algorithm;
        }

        /// <summary>
        /// Same setup as the overload above plus a copy of the constraints taken by ToArray. A null
        /// sequence becomes an empty array, so Constrain(double[]) never passes null for algorithms
        /// built here. The constraints are in place before ConstraintCheck is read.
        /// </summary>
        public static ConstraintAlgorithm CreateConstraintAlgorithm(IEnumerable<Constraint> constraints, VariableCodingMethod varcoding, IAttributeModel model, int iNumVariables)
        {
            ConstraintAlgorithm algorithm = null;
            switch (varcoding)
            {
                case VariableCodingMethod.Effects:
                    algorithm = new EffectsConstraintAlgorithm();
                    break;
                case VariableCodingMethod.Dummy:
                    algorithm = new DummyConstraintAlgorithm();
                    break;
                case VariableCodingMethod.DummyFull:
                    algorithm = new DummyFullConstraintAlgorithm();
                    break;
                default:
                    throw new Exception("A constraint algorithm cannot be created for the specified variable coding.");
            }

            if (algorithm != null)
            {
                algorithm.model = model;
                algorithm.iNumAttributes = model.AttributeCount;
                algorithm.aiNumLevels = new int[model.AttributeCount];
                for (int i = 0; i < model.AttributeCount; i++)
                {
                    algorithm.aiNumLevels[i] = model.GetAttributeLevelCount(i);
                }
                algorithm.iNumVariables = iNumVariables;
                if (constraints != null)
                {
                    algorithm.aoConstraints = constraints.ToArray();
                }
                else
                {
                    algorithm.aoConstraints = new Constraint[] { };
                }
                string check = algorithm.ConstraintCheck;
                if (!string.IsNullOrEmpty(check))
                {
                    throw new Exception(check);
                }
            }
            return algorithm;
        }
    }
}
