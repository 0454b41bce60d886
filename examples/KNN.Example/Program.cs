using System;
using KNN;
using MathNet.Numerics.LinearAlgebra;

// 60 rows, three series: a sine, a constant and a cosine
Matrix<double> data = Matrix<double>.Build.Dense(60, 3, (i, j) => j == 0 ? 10 + Math.Sin(0.5 * i) : j == 1 ? 7 : 20 + 2 * Math.Cos(0.5 * i));

// 1. forecast the next 3 rows
KNN_pattern_matching ahead = new KNN_pattern_matching(data, 3, 2);
// The constructor takes the history and two integers; the forecast rows are read from
// ahead.forecast only after this call.
ahead.ForecastAhead(3);
Console.WriteLine("ForecastAhead(3):" + ahead.forecast);

// 2. forecast rows 50 to 59 from rows 0 to 49 and score them
KNN_pattern_matching ofs = new KNN_pattern_matching(data, 50, 3, 2);
// The scores and ofs_forecast are read straight after construction, with no forecast call in
// between.
Console.WriteLine("OutofSampleMSE: " + ofs.OutofSampleMSE);
Console.WriteLine("OutofSampleCorr: " + ofs.OutofSampleCorr);
Console.WriteLine("ofs_forecast:" + ofs.ofs_forecast);

// 3. forecast the next 3 rows with column 2 held at given values
Matrix<double> specified_data = Matrix<double>.Build.Dense(3, 1, (i, j) => 20 + 2 * Math.Cos(0.5 * (60 + i)));
// specified_data has 3 rows, one per forecast step, and one column for the single held column 2.
KNN_pattern_matching scenario = new KNN_pattern_matching(data, 3, 2);
Console.WriteLine("ForecastAhead_scenario(3, {2}, specified_data):" + scenario.ForecastAhead_scenario(3, new int[] { 2 }, specified_data));
