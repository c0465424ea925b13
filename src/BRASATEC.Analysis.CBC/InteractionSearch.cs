/*
 * Tests every pair of attributes for a two-way interaction by fitting logit models and comparing
 * each fit's log-likelihood with a main-effects baseline through a chi-squared test. Search first
 * loads all respondents into static fields. Without individual utilities it re-estimates the full
 * coded model for the baseline and then once per pair. With utilities it collapses each concept's
 * main-effects utility into one column and appends only the pair's interaction columns. Every fit
 * is reported through the progress interface, and in the first path significant pairs also produce
 * an effects chart. Model, respondents and baseline values live in static fields, so the baseline
 * must be set before pair runs, and all calls share this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.CBC
{
	/// <summary>
	/// Grid of combined utilities for each level combination of two attributes, with the p-value of
	/// their interaction; Effects rows follow Levels1 and columns follow Levels2.
	/// </summary>
	public class InteractionSearchChart
	{
		public string Attribute1 { get; set; }
		public string[] Levels1 { get; set; }
		public string Attribute2 { get; set; }
		public string[] Levels2 { get; set; }
		public double PValue { get; set; }
		public double[,] Effects { get; set; }
	}

	public static class InteractionSearch
	{
		#region Fields

		/// <summary>
		/// Set by Search and read by every private method; the interaction list of this model is
		/// changed by each scenario run.
		/// </summary>
		private static IAttributeModel AttributeModel = null;
		private static ChoiceTaskResponseType ResponseType = default(ChoiceTaskResponseType);
		private static ChoiceTaskNoneOption NoneOption = ChoiceTaskNoneOption.None;

		private static List<CBCRespondent> lstResps = new List<CBCRespondent>();
		private static double dConfidence = 0.05;

		/// <summary>
		/// Filled by the main-effects run and read by later pair runs. If a baseline estimation
		/// fails, the values from a previous search remain.
		/// </summary>
		private static int iNumBaselineVariables = 0;
		private static double dBaselineLogLikelihood = 0;
		private static double dBaselinePctCert = 0;

		#endregion

		#region Public Methods

		/// <summary>
		/// Search for significant two-way attribute interactions
		/// </summary>
		/// <param name="data">CBC data to compile</param>
		/// <param name="model">attribute model</param>
		/// <param name="utils">individual utility data provider (null: estimate without utilities)</param>
		/// <param name="confidence">p-value limit for reporting an interaction chart</param>
		/// <param name="progress">progress interface</param>
		public static void Search(
			ICBCData data, IAttributeModel model, IIndividualUtilities utils, double confidence,
			IInteractionSearchProgress progress)
		{
			dConfidence = confidence;
			AttributeModel = model;
			ResponseType = data.GetResponseType();
			NoneOption = data.GetNoneOption();

			// Respondents are buffered in memory so that each scenario can recode them under a
			// different model without rereading the data file.
			data.OpenDataFile();
			lstResps.Clear();
			CBCRespondent resp;
			while (data.ReadNextRespondent(out resp))
			{
				lstResps.Add(resp);
			}
			data.CloseDataFile();

			// without utilities, we just try parameters 1 or 2 at a time and compare those results to the baseline
			if (utils == null)
			{
				// The baseline has to run first because it stores the variable count,
				// log-likelihood and percent certainty that every pair run compares against.
				RunScenario(progress);
				// iAtt2 starts at iAtt1 + 1, so each unordered pair is tried once; 4 attributes
				// give 6 pairs. Cancellation is checked before each pair.
				for (int iAtt1 = 0; iAtt1 < AttributeModel.AttributeCount - 1 && !progress.CheckForCancel(); iAtt1++)
				{
					for (int iAtt2 = iAtt1 + 1; iAtt2 < AttributeModel.AttributeCount && !progress.CheckForCancel(); iAtt2++)
					{
						RunScenario(progress, iAtt1, iAtt2);
					}
				}
			}
			// with utilities, we want to perform a one-step estimation with main effects (from the utility file), then try each parameter against a baseline including those utilities
			else
			{
				// clear any potential interactions from the estimation file that are already present in the model
				while (AttributeModel.InteractionCount > 0) AttributeModel.RemoveInteraction(0);

				// generate a special dataset with clear utility effects for each attribute (in each respondent)
				RespondentList<BuildRespondent> lstMainEffects;
				RespondentList<BuildRespondent> lstSingleEffect;
				// The two lists stay aligned by index: entry i of lstSingleEffect is built from
				// entry i of lstMainEffects.
				GenerateRespsWithMainEffects(utils, out lstMainEffects, out lstSingleEffect);

				// calculate the fit w/ main effects on this LogitData provider (expanded because we've already coded it in that way)
				var attmainexpanded = GenerateAttributeTable(AttributeModel);
				// The table's single "Main Effects" attribute matches the one utility column in
				// lstSingleEffect. The none option is None because none utility is already folded
				// into that column.
				var ldpexpanded = new LogitDataProvider(lstSingleEffect, ChoiceTaskNoneOption.None, attmainexpanded);
				var mainreport = new ReportGridData();
				double[] adCoded = null, adBetas = null;
				Dictionary<string, double> stats = null;
				string strMessage = string.Empty;
				if (Logit.Estimate(ldpexpanded, LogitProgressAdapter.Create(progress), mainreport, ref adCoded, ref adBetas, ref stats, ref strMessage) == LogitResult.Success)
				{
					// save this main effects line/run and store the baseline values (used for comparison; p-values)
					string strLabel = "Main Effects";
					dBaselineLogLikelihood = stats["LogLikelihood"];
					dBaselinePctCert = stats["PctCert"];
					progress.AddReport(strLabel, ldpexpanded.NumVariables, dBaselineLogLikelihood, double.Epsilon, double.Epsilon, double.Epsilon, mainreport);
				}
				else
				{
					string strLabel = "Main Effects";
					// On failure the baseline fields are not updated, so they keep values from an
					// earlier search, or zero on the first.
					progress.AddReport(strLabel, ldpexpanded.NumVariables, double.Epsilon, double.Epsilon, double.Epsilon, double.Epsilon, mainreport);
				}

				// try each scenario (using one-step estimation from utilities)
				for (int iAtt1 = 0; iAtt1 < AttributeModel.AttributeCount - 1 && !progress.CheckForCancel(); iAtt1++)
				{
					for (int iAtt2 = iAtt1 + 1; iAtt2 < AttributeModel.AttributeCount && !progress.CheckForCancel(); iAtt2++)
					{
						RunScenario(lstMainEffects, lstSingleEffect, utils, progress, iAtt1, iAtt2);
					}
				}

				// clean up
				lstMainEffects.Dispose();
				lstSingleEffect.Dispose();
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Fits one logit model on the buffered respondents coded under the current attribute
		/// model. Called with the default -1 arguments, it is the baseline run and stores its
		/// variable count, log-likelihood and percent certainty. Otherwise it adds the iAtt1 x
		/// iAtt2 interaction, tests the gain against the baseline, and sends a chart when p is at
		/// or below dConfidence.
		/// </summary>
		private static void RunScenario(
			IInteractionSearchProgress progress,
			int iAtt1 = -1, int iAtt2 = -1)
		{
			var gridData = new ReportGridData();

			// determine if we're just doing main effects or including some interactions
			bool bMainEffectsOnly = (iAtt1 == -1 && iAtt2 == -1);

			// clear the interaction terms in the model
			while (AttributeModel.InteractionCount > 0) AttributeModel.RemoveInteraction(0);

			// if we're testing multiple attributes, add in this interaction effect to the attribute model
			if (!bMainEffectsOnly)
			{
				// The interaction is added before the coding checks. On an early return it stays
				// in the model until the next run clears it, and the skipped pair produces no
				// report.
				AttributeModel.AddInteraction(iAtt1, iAtt2);

				// are there any attempts to code unsupported interactions
				// we do not support any interactions involving competitive coding types
				AttributeCodingMethod coding1 = AttributeModel.GetAttributeCodingMethod(iAtt1);
				AttributeCodingMethod coding2 = AttributeModel.GetAttributeCodingMethod(iAtt2);
				if (coding1 == AttributeCodingMethod.Competitive || coding2 == AttributeCodingMethod.Competitive)
					return;
				// or constant coding, which has 0 parameters and it causes the utility coding to fail
				if (coding1 == AttributeCodingMethod.Constant || coding2 == AttributeCodingMethod.Constant)
					return;
			}

			using (RespondentList<BuildRespondent> theResps = new RespondentList<BuildRespondent>())
			{
				using (var writer = theResps.GetWriter())
				{
					for (int iResp = 0; iResp < lstResps.Count; iResp++)
					{
						// Recoding is needed on every run because the model's interaction set has
						// just changed. Respondents without tasks are left out.
						BuildRespondent br = lstResps[iResp].ToBuildResp(AttributeModel, null, ResponseType, NoneOption, VariableCodingMethod.Natural);
						if (br.Tasks == null || br.Tasks.Length == 0) continue;
						writer.Add(br);
					}
				}

				// create our interlace logit data provider
				var ldp = new LogitDataProvider(theResps, NoneOption, AttributeModel);
				if (bMainEffectsOnly)
				{
					// Only the baseline run records the variable count used for the degrees of
					// freedom.
					iNumBaselineVariables = ldp.NumVariables;
				}

				double[] adCoded = null, adBetas = null;
				Dictionary<string, double> stats = null;
				string strMessage = string.Empty;
				if (Logit.Estimate(ldp, LogitProgressAdapter.Create(progress), gridData, ref adCoded, ref adBetas, ref stats, ref strMessage) == LogitResult.Success)
				{
					string strLabel = "Main Effects";
					if (bMainEffectsOnly)
					{
						dBaselineLogLikelihood = stats["LogLikelihood"];
						dBaselinePctCert = stats["PctCert"];
					}
					else
					{
						strLabel = String.Format("+ {0} x {1}", AttributeModel.GetAttributeLabel(iAtt1), AttributeModel.GetAttributeLabel(iAtt2));
					}

					// calculate difference between baseline and this interaction to determine significance
					double p = double.Epsilon, fVsBaseline = double.Epsilon, dPctCertVsBaseline = double.Epsilon;
					if (!bMainEffectsOnly)
					{
						// calculate the significance of this interaction
						fVsBaseline = Math.Abs(stats["LogLikelihood"] - dBaselineLogLikelihood) * 2;
						// Degrees of freedom equal the parameters added by the interaction; a
						// baseline of 10 variables and a pair model of 16 gives 6.
						int iDF = ldp.NumVariables - iNumBaselineVariables;
						p = Statistics.ChiSquaredC(fVsBaseline, iDF);
						// A positive value means the pair model's percent certainty is higher than
						// the baseline's.
						dPctCertVsBaseline = stats["PctCert"] - dBaselinePctCert;

						// send up a chart
						if (p <= dConfidence)
						{
							var chart = new InteractionSearchChart();
							chart.PValue = p;

							double[] adAttUtils1, adAttUtils2, adInteractions;
							// The split relies on all interaction parameters following every
							// main-effect parameter in adCoded.
							ParseEffects(adCoded, iAtt1, iAtt2, out adAttUtils1, out adAttUtils2, out adInteractions);

							chart.Attribute1 = AttributeModel.GetAttributeLabel(iAtt1);
							chart.Levels1 = AttributeModel.GetAttributeLevelLabels(iAtt1).ToArray();
							chart.Attribute2 = AttributeModel.GetAttributeLabel(iAtt2);
							chart.Levels2 = AttributeModel.GetAttributeLevelLabels(iAtt2).ToArray();

							AttributeCodingMethod a1Coding = AttributeModel.GetAttributeCodingMethod(iAtt1);
							AttributeCodingMethod a2Coding = AttributeModel.GetAttributeCodingMethod(iAtt2);
							// The grid is built according to coding. With two part-worth
							// attributes it sums the level utilities and their interaction term.
							// With one part-worth attribute, the other attribute contributes its
							// single slope plus an interaction slope, scaled by its level value.
							// When neither is part-worth, it uses two linear terms plus a product
							// term.
							if (a1Coding == AttributeCodingMethod.PartWorth && a2Coding == AttributeCodingMethod.PartWorth)
							{
								chart.Effects = new double[adAttUtils1.Length, adAttUtils2.Length];
								for (int iLevel1 = 0, idx = 0; iLevel1 < adAttUtils1.Length; iLevel1++)
								{
									for (int iLevel2 = 0; iLevel2 < adAttUtils2.Length; iLevel2++, idx++)
									{
										// idx walks the interaction terms row by row. With 2 and 3
										// utilities, cell [1,2] uses adInteractions[5], so
										// adInteractions needs at least 2 x 3 entries.
										chart.Effects[iLevel1, iLevel2] = adAttUtils1[iLevel1] + adAttUtils2[iLevel2] + adInteractions[idx];
									}
								}
							}
							else if (a1Coding == AttributeCodingMethod.PartWorth)
							{
								chart.Effects = new double[adAttUtils1.Length, chart.Levels2.Length];
								for (int iLevel1 = 0, idx = 0; iLevel1 < chart.Effects.RowCount(); iLevel1++)
								{
									for (int iLevel2 = 0; iLevel2 < chart.Effects.ColumnCount(); iLevel2++)
									{
										// idx moves once per row of attribute 1, so row 1 scales
										// every level value of attribute 2 by adAttUtils2[0] +
										// adInteractions[1].
										chart.Effects[iLevel1, iLevel2] = adAttUtils1[iLevel1] + ((adAttUtils2[0] + adInteractions[idx]) * AttributeModel.GetAttributeLevelValue(iAtt2, iLevel2, a2Coding == AttributeCodingMethod.Continuous));
									}
									idx++;
								}
							}
							else if (a2Coding == AttributeCodingMethod.PartWorth)
							{
								chart.Effects = new double[chart.Levels1.Length, adAttUtils2.Length];
								for (int iLevel1 = 0; iLevel1 < chart.Effects.RowCount(); iLevel1++)
								{
									// Here idx restarts on each row and advances per column, so
									// column iLevel2 uses adInteractions[iLevel2] in every row.
									for (int iLevel2 = 0, idx = 0; iLevel2 < chart.Effects.ColumnCount(); iLevel2++, idx++)
									{
										chart.Effects[iLevel1, iLevel2] = ((adAttUtils1[0] + adInteractions[idx]) * AttributeModel.GetAttributeLevelValue(iAtt1, iLevel1, a1Coding == AttributeCodingMethod.Continuous)) + adAttUtils2[iLevel2];
									}
								}
							}
							else
							{
								chart.Effects = new double[chart.Levels1.Length, chart.Levels2.Length];
								for (int iLevel1 = 0; iLevel1 < chart.Effects.RowCount(); iLevel1++)
								{
									for (int iLevel2 = 0; iLevel2 < chart.Effects.ColumnCount(); iLevel2++)
									{
										chart.Effects[iLevel1, iLevel2] = (adAttUtils1[0] * AttributeModel.GetAttributeLevelValue(iAtt1, iLevel1, a1Coding == AttributeCodingMethod.Continuous)) +
											(adAttUtils2[0] * AttributeModel.GetAttributeLevelValue(iAtt2, iLevel2, a2Coding == AttributeCodingMethod.Continuous)) +
											(adInteractions[0] * AttributeModel.GetAttributeLevelValue(iAtt1, iLevel1, a1Coding == AttributeCodingMethod.Continuous) * AttributeModel.GetAttributeLevelValue(iAtt2, iLevel2, a2Coding == AttributeCodingMethod.Continuous));
									}
								}
							}

							progress.AddChart(chart);
						}
					}

					// A report row is sent for every successful fit. It is labelled "Main Effects"
					// for the baseline and "+ A x B" for a pair.
					progress.AddReport(strLabel, ldp.NumVariables, stats["LogLikelihood"], fVsBaseline, p, dPctCertVsBaseline, gridData);
				}
				else
				{
					string strLabel = "Main Effects";
					if (bMainEffectsOnly)
					{
						// stats may be null after a failed estimation; the null-conditional keeps
						// the previous baseline values in that case.
						dBaselineLogLikelihood = stats?["LogLikelihood"] ?? dBaselineLogLikelihood;
						dBaselinePctCert = stats?["PctCert"] ?? dBaselinePctCert;
					}
					else
					{
						strLabel = String.Format("+ {0} x {1}", AttributeModel.GetAttributeLabel(iAtt1), AttributeModel.GetAttributeLabel(iAtt2));
					}
					progress.AddReport(strLabel, ldp.NumVariables, double.Epsilon, double.Epsilon, double.Epsilon, double.Epsilon, gridData);
				}
			}
		}

		/// <summary>
		/// Utility-based path for one pair. Each respondent's single utility column is extended
		/// with the pair's interaction columns, taken from the main-effects coded tasks, and the
		/// result is fitted without re-estimating main effects. The test uses the one-variable
		/// "Main Effects" fit from Search as its baseline, and this path sends no chart.
		/// </summary>
		private static void RunScenario(
			RespondentList<BuildRespondent> lstMainEffects, RespondentList<BuildRespondent> lstSingleEffect,
			IIndividualUtilities utils,
			IInteractionSearchProgress progress,
			int iAtt1, int iAtt2)
		{
			AttributeCodingMethod acm1 = AttributeModel.GetAttributeCodingMethod(iAtt1);
			AttributeCodingMethod acm2 = AttributeModel.GetAttributeCodingMethod(iAtt2);

			// are there any attempts to code unsupported interactions
			// we do not support any interactions involving competitive coding types
			if (acm1 == AttributeCodingMethod.Competitive || acm2 == AttributeCodingMethod.Competitive)
				return;
			// or constant coding, which has 0 parameters and it causes the utility coding to fail
			if (acm1 == AttributeCodingMethod.Constant || acm2 == AttributeCodingMethod.Constant)
				return;

			// Gives one attribute per column of the data built below: the utility column first,
			// then the product columns in the order CodeInteraction writes them.
			var interaction = GenerateAttributeTable(AttributeModel, iAtt1, iAtt2);

			var gridData = new ReportGridData();
			var indexhelper = EffectsParameterIndexHelper.Create(AttributeModel);
			using (RespondentList<BuildRespondent> theResps = new RespondentList<BuildRespondent>())
			{
				using (var writer = theResps.GetWriter())
				{
					for (int iResp = 0; iResp < lstSingleEffect.Count; iResp++)
					{
						// model attributes as generic attributes, we just need X (code... but as an interaction...?)
						BuildRespondent br = lstSingleEffect[iResp].Clone();
						if (br.Tasks == null || br.Tasks.Length == 0) continue;

						for (int i = 0; i < br.Tasks.Length; i++)
						{
							// lstMainEffects[iResp] lines up with lstSingleEffect[iResp] because
							// the second list was built from the first, in order and entry for
							// entry.
							double[,] tmp = CodeInteraction(indexhelper, lstMainEffects[iResp].Tasks[i], iAtt1, iAtt2);
							br.Tasks[i].X = br.Tasks[i].X.ConcatColumns(tmp);
						}

						writer.Add(br);
					}
				}

				// create our interlace logit data provider
				var ldp = new LogitDataProvider(theResps, ChoiceTaskNoneOption.None, interaction);

				double[] adCoded = null, adBetas = null;
				Dictionary<string, double> stats = null;
				string strMessage = string.Empty;
				if (Logit.Estimate(ldp, LogitProgressAdapter.Create(progress), gridData, ref adCoded, ref adBetas, ref stats, ref strMessage) == LogitResult.Success)
				{
					string strLabel = "Main Effects";
					strLabel = String.Format("+ {0} x {1}", AttributeModel.GetAttributeLabel(iAtt1), AttributeModel.GetAttributeLabel(iAtt2));

					// calculate difference between baseline and this interaction to determine significance
					double p = double.Epsilon, fVsBaseline = double.Epsilon;

					fVsBaseline = Math.Abs(stats["LogLikelihood"] - dBaselineLogLikelihood) * 2;
					// The baseline here has one variable, so the degrees of freedom are the
					// interaction columns; a NumVariables of 7 gives 6.
					int iDF = ldp.NumVariables - 1;
					p = Statistics.ChiSquaredC(fVsBaseline, iDF);

					progress.AddReport(strLabel, ldp.NumVariables, stats["LogLikelihood"], fVsBaseline, p, stats["PctCert"] - dBaselinePctCert, gridData);
				}
				else
				{
					string strLabel = "Main Effects";
					strLabel = String.Format("+ {0} x {1}", AttributeModel.GetAttributeLabel(iAtt1), AttributeModel.GetAttributeLabel(iAtt2));
					progress.AddReport(strLabel, ldp.NumVariables, double.Epsilon, double.Epsilon, double.Epsilon, double.Epsilon, gridData);
				}
			}
		}

		/// <summary>
		/// Walks the attributes in model order, skipping each attribute's coded parameters except
		/// those of the two tested ones. Everything after the last main-effect parameter is treated
		/// as interaction terms. Example: with 2, 3 and 1 coded parameters, iAtt1 = 0 and iAtt2 =
		/// 2, adAtt1Utils is u[0..1], u[2..4] is skipped, adAtt2Utils is u[5], and the interactions
		/// start at u[6].
		/// </summary>
		private static void ParseEffects(double[] adUtilities, int iAtt1, int iAtt2, out double[] adAtt1Utils, out double[] adAtt2Utils, out double[] adInteractions)
		{
			// The baseline run has no interaction to separate, so a call without a pair throws.
			if (iAtt1 == -1 && iAtt2 == -1) throw new Exception();

			// copy the coded parameters into separate containers
			int idx = 0;
			adAtt1Utils = adAtt2Utils = null;
			for (int iAtt = 0; iAtt < AttributeModel.AttributeCount; iAtt++)
			{
				if (iAtt == iAtt1)
				{
					adAtt1Utils = new double[AttributeModel.GetCodedParameterCount(iAtt, VariableCodingMethod.Natural, true)];
					for (int i = 0; i < adAtt1Utils.Length; i++) adAtt1Utils[i] = adUtilities[idx++];
				}
				else if (iAtt == iAtt2)
				{
					adAtt2Utils = new double[AttributeModel.GetCodedParameterCount(iAtt, VariableCodingMethod.Natural, true)];
					for (int i = 0; i < adAtt2Utils.Length; i++) adAtt2Utils[i] = adUtilities[idx++];
				}
				else idx += AttributeModel.GetCodedParameterCount(iAtt, VariableCodingMethod.Natural, true);
			}

			var lstInteractions = new List<double>();
			while (idx < adUtilities.Length) lstInteractions.Add(adUtilities[idx++]);
			adInteractions = lstInteractions.ToArray();
		}

		/// <summary>
		/// Builds a model describing columns rather than real attributes: one "Main Effects"
		/// attribute for the utility column, then, when a pair is given, one attribute per level
		/// combination. A part-worth attribute contributes its labels minus the last level, and any
		/// other coding contributes its single attribute label. A 3-level part-worth attribute
		/// crossed with a continuous one gives 2 interaction attributes, with attribute 1 outer and
		/// attribute 2 inner.
		/// </summary>
		private static IAttributeModel GenerateAttributeTable(IAttributeModel originaltable, int iAtt1 = -1, int iAtt2 = -1)
		{
			// attribute model for main effects
			IAttributeModel table = new AttributeModel();
			table.AddAttribute("Main Effects", VariableDataType.Categorical, AttributeCodingMethod.PartialRank, AttributeRankOrder.Ascending);

			// if we have some interactions to test, code attribute interaction levels
			if (iAtt1 != -1 && iAtt2 != -1)
			{
				string[] aAtt1 = null;
				if (AttributeCodingMethod.PartWorth == originaltable.GetAttributeCodingMethod(iAtt1))
					aAtt1 = originaltable.GetAttributeLevelLabels(iAtt1).Take(originaltable.GetAttributeLevelCount(iAtt1) - 1).ToArray();
				else aAtt1 = new string[] { originaltable.GetAttributeLabel(iAtt1) };

				string[] aAtt2 = null;
				if (AttributeCodingMethod.PartWorth == originaltable.GetAttributeCodingMethod(iAtt2))
					aAtt2 = originaltable.GetAttributeLevelLabels(iAtt2).Take(originaltable.GetAttributeLevelCount(iAtt2) - 1).ToArray();
				else aAtt2 = new string[] { originaltable.GetAttributeLabel(iAtt2) };

				// for each subattribute 1 x subattribute 2 code a level
				foreach (string strAtt1 in aAtt1)
				{
					foreach (string strAtt2 in aAtt2)
					{
						table.AddAttribute(
							String.Format("{0} x {1}", strAtt1, strAtt2),
							VariableDataType.Categorical,
							AttributeCodingMethod.PartialRank,
							AttributeRankOrder.Ascending);
					}
				}
			}

			return table;
		}

		/// <summary>
		/// Produces two lists from the buffered respondents. One holds main-effects coded tasks;
		/// the other holds the same tasks with X replaced by a single column, X times the
		/// respondent's utility vector, giving each concept's total utility. A row [1,0,1] with
		/// parameters [0.5,-0.2,0.3] becomes 0.8.
		/// </summary>
		private static void GenerateRespsWithMainEffects(IIndividualUtilities utils, out RespondentList<BuildRespondent> lstMainEffects, out RespondentList<BuildRespondent> lstSingleEffect)
		{
			bool bIncludeNone = NoneOption != ChoiceTaskNoneOption.None;
			// The returned count is discarded, so this call has no effect on the lists built
			// below.
			AttributeModel.GetCodedParameterCount(VariableCodingMethod.Natural, false, bIncludeNone);

			// code each attribute as in "main effects" so that we can apply interactions to true utilities magically
			lstMainEffects = new RespondentList<BuildRespondent>();
			using (var writer = lstMainEffects.GetWriter())
			{
				for (int iResp = 0; iResp < lstResps.Count; iResp++)
				{
					BuildRespondent br = lstResps[iResp].ToBuildResp(AttributeModel, null, ResponseType, NoneOption, VariableCodingMethod.Natural);
					if (br.Tasks == null || br.Tasks.Length == 0) continue;
					writer.Add(br);
				}
			}

			// for each attribute in main effects, calculate a utility score
			// utilities were calculated using main effects only, generate those scores
			// using those main effects coded attributes, so that we can throw in an interaction effect to an "expanded" attribute model
			lstSingleEffect = new RespondentList<BuildRespondent>();

			using (var writer = lstSingleEffect.GetWriter())
			{
				for (int iResp = 0; iResp < lstMainEffects.Count; iResp++)
				{
					BuildRespondent resp = lstMainEffects[iResp].Clone();
					// Utilities are looked up by respondent ID. The compressed vector's length
					// must equal the column count of X for the multiply to line up.
					var adParameters = utils.GetRespondent(resp.ID).Utilities.Compress(AttributeModel, bIncludeNone);
					for (int i = 0; i < resp.Tasks.Length; i++)
					{
						BuildRespondent.Task task = resp.Tasks[i];
						double[] dE_X = task.X.Multiply(adParameters);
						task.X = new double[task.X.RowCount(), 1];
						for (int j = 0; j < task.X.RowCount(); j++)
							task.X[j, 0] = dE_X[j];
					}
					writer.Add(resp);
				}
			}
		}

		/// <summary>
		/// Modified from CBCUtilities... this is a special case where we're modeling an interaction between 2 attributes and providing that information
		/// to an interlace logit data provider
		/// </summary>
		private static double[,] CodeInteraction(EffectsParameterIndexHelper indexhelper, BuildRespondent.Task task, int iAtt1, int iAtt2)
		{
			// For each concept row, multiplies every coded column of attribute 1 by every coded
			// column of attribute 2, in row-major order. A part-worth attribute has its level
			// count minus one columns; any other coding has one. Two part-worth attributes with 3
			// and 2 levels give 2 x 1 = 2 product columns.
			int iLevelCount1 = 1;
			if (AttributeCodingMethod.PartWorth == AttributeModel.GetAttributeCodingMethod(iAtt1))
				iLevelCount1 = AttributeModel.GetAttributeLevelCount(iAtt1) - 1;

			int iLevelCount2 = 1;
			if (AttributeCodingMethod.PartWorth == AttributeModel.GetAttributeCodingMethod(iAtt2))
				iLevelCount2 = AttributeModel.GetAttributeLevelCount(iAtt2) - 1;

			var adX = new double[task.X.RowCount(), iLevelCount1 * iLevelCount2];

			// The helper gives the position of each attribute's first coded column in the
			// main-effects X; the attribute's later levels are read from the columns that directly
			// follow it.
			int iAtt1VarIdx = indexhelper.GetIndex(iAtt1, 0);
			int iAtt2VarIdx = indexhelper.GetIndex(iAtt2, 0);

			for (int j = 0; j < adX.RowCount(); j++)
			{
				int idx = 0;
				for (int iLevel1 = 0; iLevel1 < iLevelCount1; iLevel1++)
				{
					for (int iLevel2 = 0; iLevel2 < iLevelCount2; iLevel2++)
					{
						adX[j, idx] = task.X[j, iAtt1VarIdx + iLevel1] * task.X[j, iAtt2VarIdx + iLevel2];
						idx++;
					}
				}
			}

			return adX;
		}

		#endregion

		#region Private Classes

		/// <summary>
		/// Serves in-memory respondents to the logit estimator with fixed settings: no constraints,
		/// no weights, 100 iterations, step 1.0 and convergence limit 0.00001. Labels and the
		/// variable count come from the given model with natural coding.
		/// </summary>
		private class LogitDataProvider : ILogitDataProvider, ILogitSettings
		{
			private IAttributeModel model = null;
			private RespondentList<BuildRespondent> lstResps = null;

			public LogitDataProvider(RespondentList<BuildRespondent> resps, ChoiceTaskNoneOption enumNone, IAttributeModel model)
			{
				this.lstResps = resps;
				this.NoneOption = enumNone;
				this.model = model;

				VariableLabels = CBCEstimationHelpers.GetExpandedVariableLabels(this.model, enumNone != ChoiceTaskNoneOption.None, true);
				NumVariables = this.model.GetCodedParameterCount(VariableCodingMethod.Natural, false, enumNone != ChoiceTaskNoneOption.None);
			}

			public IAttributeModel AttributeModel
			{
				get { return model; }
			}

			public ChoiceTaskNoneOption NoneOption { get; private set; }

			public IEnumerable<string> VariableLabels { get; private set; }
			public int NumVariables { get; private set; }

			public int NumRespondents
			{
				get { return lstResps.Count; }
			}

			public BuildRespondent GetRespondent(int idx)
			{
				// The list must stay undisposed while estimation runs; each caller disposes it
				// only after Logit.Estimate returns, because the using block encloses the call.
				return lstResps[idx];
			}

			#region ILogitSettings Members

			public IEnumerable<BRASATEC.Data.CBC.Constraint> Constraints
			{
				get { return null; }
			}
			public double ConvergenceLimit
			{
				get { return 0.00001; }
			}
			public bool EstimateNoneIfPresent
			{
				get { return true; }
			}
			public BestWorstBuildOptions BestWorstTaskType
			{
				get { return BestWorstBuildOptions.BestAndWorst; }
			}
			public int MaxIterations
			{
				get { return 100; }
			}
			public LogitReportDetail ReportDetail
			{
				get { return LogitReportDetail.Standard; }
			}
			public bool SilentMode
			{
				get { return false; }
			}
			public double StepValue
			{
				get { return 1.0; }
			}
			public string Title
			{
				get { return "Logit"; }
			}
			public bool UseRespondentWeights
			{
				get { return false; }
			}
			#endregion
		}

		/// <summary>
		/// Passes the estimator's progress display, messages and cancel checks to the search's
		/// progress interface, so a cancel request also reaches a running estimation.
		/// </summary>
		private class LogitProgressAdapter : ILogitProgress
		{
			private IInteractionSearchProgress progress = null;
			private LogitProgressAdapter() { }

			public static LogitProgressAdapter Create(IInteractionSearchProgress progress)
			{
				return new LogitProgressAdapter() { progress = progress };
			}

			public void ShowProgress()
			{
				progress.ShowProgress();
			}

			public void AddMessage(string strText, double dProgress)
			{
				progress.AddMessage(strText, dProgress);
			}

			public bool CheckForCancel()
			{
				return progress.CheckForCancel();
			}
		}

		#endregion
	}
}
