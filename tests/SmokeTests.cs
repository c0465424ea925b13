using System.Linq;
using BRASATEC.Data.CBC;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void CodesRespondentTasks()
        {
            var model = TestData.PartWorthModel(3, 2);
            var resps = TestData.Simulate(1, 1, 2, 3, new[] { new[] { 1.0, 0, -1 }, new[] { 0.5, -0.5 } });
            BuildRespondent br = resps[0].ToBuildResp(model, null, ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.None, VariableCodingMethod.Effects);
            Assert.Equal(2, br.Tasks.Length);
            Assert.Equal(3, br.Tasks[0].X.GetLength(1));
            Assert.Equal(1.0, br.Tasks[0].Y.Sum());
        }
    }
}
