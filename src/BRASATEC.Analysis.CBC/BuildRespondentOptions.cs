/*
 * Defines two option sets for building respondents: combinable flags for dropping the none option
 * and the worst or best responses, and a single choice among best tasks, worst tasks or both.
 */
using System;

namespace BRASATEC.Analysis.CBC
{
    [Flags]
    public enum BuildRespondentOptions
    {
        Reserved = 0x00,
        RemoveNoneOption = 0x01,
        RemoveWorstResponses = 0x02,
        RemoveBestResponses = 0x04,
    }

    public enum BestWorstBuildOptions
    {
        [System.ComponentModel.Description("Best & worst tasks")]
        BestAndWorst,
        [System.ComponentModel.Description("Best tasks only")]
        BestOnly,
        [System.ComponentModel.Description("Worst tasks only")]
        WorstOnly,
    }
}
