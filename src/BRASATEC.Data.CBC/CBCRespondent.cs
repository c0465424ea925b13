using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Data.CBC
{
    /// <summary>
    /// A respondent of a CBC study: ID, respondent variables and choice tasks.
    /// </summary>
    public class CBCRespondent
    {
        public string ID { get; set; }
        public double[] Demographics { get; set; }
        public ChoiceTask[] Tasks { get; set; }

        public int TaskCount
        {
            get { return Tasks == null ? 0 : Tasks.Length; }
        }
    }

    /// <summary>
    /// One choice task: the attribute levels of each concept (1-based level numbers, 0 where an attribute is not
    /// shown, the value itself for a user-specified attribute) and one response per concept (1 for the chosen
    /// concept or chip counts; in a best/worst task 1 best and -1 worst).
    /// </summary>
    public class ChoiceTask
    {
        private double[][] aadConcepts;

        public double[] Responses { get; private set; }
        public int NoneConceptIndex { get; private set; }
        public DualNoneResponse DualResponseChoice { get; private set; }

        public ChoiceTask(double[][] aadConcepts, double[] adResponses, int iNoneConceptIndex = -1, DualNoneResponse dualResponse = DualNoneResponse.WouldChoose)
        {
            this.aadConcepts = aadConcepts;
            Responses = adResponses;
            NoneConceptIndex = iNoneConceptIndex;
            DualResponseChoice = dualResponse;
        }

        public int NumConcepts
        {
            get { return aadConcepts.Length; }
        }

        public IEnumerable<double> this[int iConcept]
        {
            get { return aadConcepts[iConcept]; }
        }

        public bool HasResponse
        {
            get { return Responses.Any(r => r != 0); }
        }

        public bool HasBestWorstResponse
        {
            get { return Responses.Any(r => r == -1); }
        }

        public bool HasResponseExcludingNone
        {
            get { return Responses.Where((r, i) => i != NoneConceptIndex).Any(r => r != 0); }
        }

        public bool HasNoneConcept
        {
            get { return NoneConceptIndex != -1; }
        }

        /// <summary>
        /// A copy without the none concept and its response.
        /// </summary>
        public ChoiceTask CopyWithoutNone()
        {
            if (!HasNoneConcept)
            {
                return this;
            }
            return new ChoiceTask(aadConcepts.Where((c, i) => i != NoneConceptIndex).ToArray(),
                Responses.Where((r, i) => i != NoneConceptIndex).ToArray(), -1, DualResponseChoice);
        }

        /// <summary>
        /// A copy without the worst pick.
        /// </summary>
        public ChoiceTask CopyWithoutWorst()
        {
            return new ChoiceTask(aadConcepts, Responses.Select(r => r == -1 ? 0 : r).ToArray(), NoneConceptIndex, DualResponseChoice);
        }

        /// <summary>
        /// A copy that keeps only the worst pick, as a plain choice.
        /// </summary>
        public ChoiceTask CopyWithoutBest()
        {
            return new ChoiceTask(aadConcepts, Responses.Select(r => r == -1 ? 1.0 : 0.0).ToArray(), NoneConceptIndex, DualResponseChoice);
        }
    }

    /// <summary>
    /// Says which of a respondent's tasks (0-based) take part.
    /// </summary>
    public interface IChoiceTaskListInfo
    {
        bool GetIncludeTask(int iTask);
    }
}
