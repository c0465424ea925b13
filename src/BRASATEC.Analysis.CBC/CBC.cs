/*
 * Turns a CBC build file into data and settings for the logit estimator. The constructor opens the
 * file once and reads the attribute model, respondent filters, none option, none-estimation flag
 * and variable coding. From these it fixes the variable labels and the coded parameter count.
 * Settings members pass straight through to the settings object supplied by the caller.
 * Respondents are read from the open file one index at a time.
 */
using System;
using System.Collections.Generic;

using BRASATEC.Data;
using BRASATEC.Data.CBC;

namespace BRASATEC.Analysis.CBC
{
	internal class LogitBuildFileDataProvider : ILogitDataProvider, ILogitSettings
	{
		/// <summary>
		/// Opened in the constructor and kept open for the object's lifetime; NumRespondents and
		/// GetRespondent both read through it.
		/// </summary>
		private CBCBuildFileReader filData = null;
		private BRASATEC.Data.Conjoint.IAttributeModel model = null;
		private ILogitSettings settings = null;

		public LogitBuildFileDataProvider(string strBuildFile, ILogitSettings settings)
		{
			filData = CBCBuildFileReader.Open(strBuildFile);
			model = new BRASATEC.Data.Conjoint.AttributeModel();
			List<RespondentFilter> lstFilters = new List<RespondentFilter>();
			// These defaults are passed by ref, so ReadProjectData may replace them with the
			// file's values.
			ChoiceTaskNoneOption tmpNone = ChoiceTaskNoneOption.None; bool tmpEstimateNone = true;
			VariableCodingMethod tmpVarCoding = VariableCodingMethod.Natural;
			filData.ReadProjectData(ref model, ref lstFilters, ref tmpNone, ref tmpEstimateNone, ref tmpVarCoding);
			NoneOption = tmpNone;
			// A none column is counted only when the file asks for none estimation and tasks
			// actually have a none option. The same condition is used on the next line, so labels
			// and the parameter count always agree.
			VariableLabels = CBCEstimationHelpers.GetExpandedVariableLabels(model, tmpEstimateNone && tmpNone != ChoiceTaskNoneOption.None, false);
			NumVariables = model.GetCodedParameterCount(tmpVarCoding, false, tmpEstimateNone && tmpNone != ChoiceTaskNoneOption.None);
			this.settings = settings;
		}

		#region ILogitSettings Members

		public LogitReportDetail ReportDetail
		{
			get { return settings.ReportDetail; }
		}
		public double StepValue
		{
			get { return settings.StepValue; }
		}
		public int MaxIterations
		{
			get { return settings.MaxIterations; }
		}
		public double ConvergenceLimit
		{
			get { return settings.ConvergenceLimit; }
		}
		public bool UseRespondentWeights
		{
			get { return settings.UseRespondentWeights; }
		}
		public bool EstimateNoneIfPresent
		{
			get { return settings.EstimateNoneIfPresent; }
		}
		public IEnumerable<BRASATEC.Data.CBC.Constraint> Constraints
		{
			get { return settings.Constraints; }
		}

		#endregion

		#region ILogitDataProvider Members

		public BRASATEC.Data.Conjoint.IAttributeModel AttributeModel
		{
			get { return model; }
		}

		public BRASATEC.Data.CBC.ChoiceTaskNoneOption NoneOption { get; private set; }
		public IEnumerable<string> VariableLabels { get; private set; }
		public int NumVariables { get; private set; }

		public int NumRespondents
		{
			get { return filData.NumRespondents; }
		}

		public BuildRespondent GetRespondent(int idx)
		{
			try
			{
				double dWeight = 0;
				double[] adDemoRow = null;
				List<double[,]> lstX = new List<double[,]>();
				List<double[]> lstY = new List<double[]>();
				filData.GetRespondent(idx, ref dWeight, ref adDemoRow, ref lstX, ref lstY);
				BuildRespondent resp = new BuildRespondent();
				resp.ID = filData.GetRespondentID(idx);
				// With weights switched off every respondent gets weight 1, so each counts equally
				// whatever the file holds.
				resp.Weight = settings.UseRespondentWeights ? dWeight : 1;
				resp.Demographics = adDemoRow;

				// One task per design matrix, paired by position with lstY, so lstX[i] and lstY[i]
				// must describe the same choice task.
				resp.Tasks = new BuildRespondent.Task[lstX.Count];
				for (int i = 0; i < resp.Tasks.Length; i++)
				{
					resp.Tasks[i] = new BuildRespondent.Task();
					resp.Tasks[i].X = lstX[i];
					resp.Tasks[i].Y = lstY[i];
				}
				return resp;
			}
			catch (Exception)
			{
				// Any failure while reading or building the respondent returns null instead of
				// throwing, so callers must check for null.
				return null;
			}
		}
		#endregion
	}
}
