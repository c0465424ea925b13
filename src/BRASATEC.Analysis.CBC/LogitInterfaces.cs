/*
 * Declares what a logit estimation consumes and reports to. The data provider also carries the
 * logit settings and exposes the attribute model, none option, labels, counts and respondents by
 * index. The progress interface offers messages and a cancel check.
 */
using System.Collections;
using System.Collections.Generic;

using BRASATEC.Data;
using BRASATEC.Data.Conjoint;
using BRASATEC.Data.IO;
using BRASATEC.Data.Legacy;
using BRASATEC.Data.CBC;

namespace BRASATEC.Analysis.CBC
{
    public interface ILogitDataProvider : ILogitSettings
    {
        IAttributeModel AttributeModel { get; }
        ChoiceTaskNoneOption NoneOption { get; }
        IEnumerable<string> VariableLabels { get; }
        int NumVariables { get; }
        int NumRespondents { get; }
        BuildRespondent GetRespondent(int idx);
    }

    public interface ILogitProgress
    {
        void ShowProgress();
        void AddMessage(string strText, double dProgress);
        bool CheckForCancel();
    }
}
