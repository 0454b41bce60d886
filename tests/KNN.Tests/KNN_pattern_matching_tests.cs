/*
 * Exercises KNN_pattern_matching with xunit tests on small synthetic histories: a four-row
 * repeating table and three wave series. Each test builds a fresh instance, runs ForecastAhead or
 * ForecastAhead_scenario, or reads ofs_forecast and the out-of-sample scores after constructing
 * with a split row of 50. Expected values come from the same generators extended past the history,
 * or are recomputed from the forecast itself. The helpers compare matrices entry by entry and
 * compute the mean square used as the expected MSE.
 */
using System;
using System.Linq;
using KNN;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using Xunit;

namespace KNN.Tests
{
    public class KNN_pattern_matching_tests
    {
        // a period of 4 rows, column 1 constant
        private static readonly double[,] pattern = { { 1, 5, 2, 8 }, { 3, 5, 6, 7 }, { 2, 5, 9, 1 }, { 6, 5, 4, 3 } };

        /// <summary>
        /// Row i copies pattern row i % 4, so any length continues the same cycle; rows 22 to 27 of
        /// repeating(28) are the true continuation of repeating(22).
        /// </summary>
        private static Matrix<double> repeating(int rows)
        {
            return Matrix<double>.Build.Dense(rows, 4, (i, j) => pattern[i % 4, j]);
        }

        // a sine, a constant 7 and a cosine
        private static Matrix<double> waves(int rows)
        {
            return Matrix<double>.Build.Dense(rows, 3, (i, j) => j == 0 ? 10 + Math.Sin(0.5 * i) : j == 1 ? 7 : 20 + 2 * Math.Cos(0.5 * i));
        }

        /// <summary>
        /// Dimensions are checked first so the loops cannot index outside either matrix, then each
        /// entry must match within an absolute 1e-9.
        /// </summary>
        private static void assert_equal(Matrix<double> expected, Matrix<double> actual)
        {
            Assert.Equal(expected.RowCount, actual.RowCount);
            Assert.Equal(expected.ColumnCount, actual.ColumnCount);
            for (int i = 0; i < expected.RowCount; i++)
            {
                for (int j = 0; j < expected.ColumnCount; j++)
                {
                    Assert.Equal(expected[i, j], actual[i, j], 1e-9);
                }
            }
        }

        /// <summary>
        /// Averages the squared entries over every row and column, e.g. errors 1 and 3 give (1 + 9)
        /// / 2 = 5.
        /// </summary>
        private static double mean_square(Matrix<double> m)
        {
            return m.PointwisePower(2).Enumerate().Average();
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ForecastAhead_continues_a_repeating_pattern(int lag)
        {
            // The last history row, 21, is pattern row 1, so six steps ahead must give pattern
            // rows 2, 3, 0, 1, 2, 3.
            KNN_pattern_matching knn = new KNN_pattern_matching(repeating(22), 2, lag);
            knn.ForecastAhead(6);
            assert_equal(repeating(28).SubMatrix(22, 6, 0, 4), knn.forecast);
        }

        [Fact]
        public void ForecastAhead_stays_within_the_range_of_the_history()
        {
            // the neighbours are weighted by how well they correlate
            Matrix<double> mixed = Matrix<double>.Build.DenseOfArray(new double[,] { { 7, 7 }, { 0, 1 }, { 9, 3 }, { 2, 0 }, { 3, 3 }, { 8, 2 }, { 8, 1 }, { 0, 8 }, { 5, 7 } });
            // the window 4, 4 is flat
            double[] steps = { 1, 2, 4, 4, 3, 1, 2, 5, 6, 4, 2, 3, 5, 6, 4, 2 };
            Matrix<double> flat = Matrix<double>.Build.Dense(16, 1, (i, j) => steps[i]);
            // The same bound check runs on both histories.
            foreach (Matrix<double> history in new[] { mixed, flat })
            {
                KNN_pattern_matching knn = new KNN_pattern_matching(history, 2, 2);
                knn.ForecastAhead(2);
                for (int j = 0; j < history.ColumnCount; j++)
                {
                    // Each forecast value must lie between the minimum and maximum of its own
                    // history column.
                    Assert.All(knn.forecast.Column(j), v => Assert.InRange(v, history.Column(j).Minimum(), history.Column(j).Maximum()));
                }
            }
        }

        [Fact]
        public void Out_of_sample_scores_the_held_back_rows_in_original_units()
        {
            Matrix<double> data = waves(60);
            // Rows 50 to 59, the part after the split row of 50 passed to the constructor below.
            Matrix<double> held_back = data.SubMatrix(50, 10, 0, 3);

            KNN_pattern_matching knn = new KNN_pattern_matching(data, 50, 3, 2);
            Assert.Equal(10, knn.ofs_forecast.RowCount);
            // Column 1 is constant 7 in every row, so any forecast of it must be exactly 7.
            Assert.All(knn.ofs_forecast.Column(1), v => Assert.Equal(7, v));
            Assert.Equal(mean_square(knn.ofs_forecast - held_back), knn.OutofSampleMSE, 1e-12);
            // The correlation is taken over all entries flattened into one sequence, not column by
            // column.
            Assert.Equal(Correlation.Pearson(knn.ofs_forecast.Enumerate(), held_back.Enumerate()), knn.OutofSampleCorr, 1e-12);

            // K_from_outside = 1 scores column 0 alone
            KNN_pattern_matching first = new KNN_pattern_matching(data, 50, 3, 2, 1);
            // Only column 0 of the held-back rows is compared for this instance.
            Matrix<double> held_back_first = held_back.SubMatrix(0, 10, 0, 1);
            Assert.Equal(mean_square(first.ofs_forecast.SubMatrix(0, 10, 0, 1) - held_back_first), first.OutofSampleMSE, 1e-12);
            Assert.Equal(Correlation.Pearson(first.ofs_forecast.SubMatrix(0, 10, 0, 1).Enumerate(), held_back_first.Enumerate()), first.OutofSampleCorr, 1e-12);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void Out_of_sample_input_cols_take_the_held_back_values(int col)
        {
            Matrix<double> data = waves(60);
            KNN_pattern_matching knn = new KNN_pattern_matching(data, 50, 3, 2, new int[] { col });
            // The chosen column must reproduce the actual values of rows 50 to 59.
            assert_equal(data.SubMatrix(50, 10, col, 1), knn.ofs_forecast.SubMatrix(0, 10, col, 1));
            Assert.All(knn.ofs_forecast.Column(1), v => Assert.Equal(7, v));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void Scenario_holds_the_chosen_column_and_forecasts_the_others(int col)
        {
            Matrix<double> data = waves(60);
            // The values column col would take at rows 60 to 62 if the waves continued.
            Matrix<double> specified_data = waves(63).SubMatrix(60, 3, col, 1);
            KNN_pattern_matching plain = new KNN_pattern_matching(data, 3, 2);
            plain.ForecastAhead(1);

            // With col 0 the other wave column is 2 and with col 2 it is 0, which is why 2 - col
            // picks it below.
            Matrix<double> result = new KNN_pattern_matching(data, 3, 2).ForecastAhead_scenario(3, new int[] { col }, specified_data);
            Assert.Equal(3, result.RowCount);
            assert_equal(specified_data, result.SubMatrix(0, 3, col, 1));
            Assert.All(result.Column(1), v => Assert.Equal(7, v));
            // the first row of the other column is forecast as without the scenario
            Assert.Equal(plain.forecast[0, 2 - col], result[0, 2 - col], 1e-9);
        }
    }
}
