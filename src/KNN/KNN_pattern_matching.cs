/*
 * Forecasts a multi-column time series by pattern matching: the last lag rows are compared with
 * every earlier window of lag rows, the rows that followed the closest windows are blended into
 * the next row, and each forecast row is fed back into the window to reach further steps. A
 * constructor runs Build_input_outputs, which drops constant columns, min-max scales the rest and
 * cuts the scaled rows into training windows, their following rows and the final window.
 * nearest_neighbours and the forecasting methods then share these fields. When a held-out count is
 * given, the constructor also replays the same loop on an earlier slice, compares it with the rows
 * after that slice and stores a mean squared error and a correlation. ForecastAhead and
 * ForecastAhead_scenario run the loop over the full data, the second one overwriting chosen
 * columns with supplied values at each step, and both undo the scaling and restore the constant
 * columns before exposing the result through the forecast field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;

namespace KNN
{
    /// <summary>
    /// Holds all state between calls: the data splits must be built before any forecast, and the
    /// forecasting methods overwrite the sliding test windows as they go.
    /// </summary>
    public class KNN_pattern_matching
    {
        /// <summary>
        /// Rebuilds the full column layout from a matrix that holds only the non-constant columns.
        /// Walking the original columns in order, a constant column becomes a column filled with
        /// its stored value, and any other column takes the next unused column of final_output.
        /// With flags [false, true, false], a stored value of 7 in column 1 and input columns A and
        /// B, the result is A, a column of 7s, B. The input must already be unscaled, because the
        /// stored constants are raw values.
        /// </summary>
        private Matrix<double> Recombine_Output(Matrix<double> final_output)
        {
            // Only a placeholder; both branches below replace it.
            Matrix<double> result = Matrix<double>.Build.Dense(final_output.RowCount, same_value_array.GetLength(0));

            // first_time starts the result from the first column, because appending needs an
            // existing matrix; j counts the input columns used so far.
            bool first_time = true;
            int j = 0;

            if (same_flag == true)
            {
                for (int k = 0; k < same_value_array.GetLength(0); k++)
                {
                    if (first_time == true)
                    {
                        if(same_value_array[k] == true)
                        {
                            result = Matrix<double>.Build.Dense(final_output.RowCount, 1, same_values[k]);
                        }
                        else
                        {
                            result = final_output.SubMatrix(0, final_output.RowCount, j, 1);
                            j++;
                        }

                        first_time = false;
                    }
                    else
                    {
                        if (same_value_array[k] == true)
                        {
                            result = result.Append(Matrix<double>.Build.Dense(final_output.RowCount, 1, same_values[k]));
                        }
                        else
                        {
                            result = result.Append(final_output.SubMatrix(0, final_output.RowCount, j, 1));
                            j++;
                        }
                    }
                }
            }
            else
            {
                // No column was constant, so final_output already has the full layout.
                result = final_output;
            }
            return result;
        }

        /// <summary>
        /// Prepares every split the other methods read. It must run before any neighbour search,
        /// and the scaling parameters it saves are needed later to scale scenario values and to
        /// undo the scaling of forecasts.
        /// </summary>
        private void Build_input_outputs(Matrix<double> data)
        {
            Matrix<double> scaled_data = new DenseMatrix(1, 1);
            Matrix<double> scaledMatrix = new DenseMatrix(1, 1);
            Matrix<double> scaleminmax = new DenseMatrix(1, 1);

            // One flag and one value per original column, so later code can map between original
            // and reduced column indices.
            same_value_array = new bool[data.ColumnCount];
            same_values = new double[data.ColumnCount];

            for (int i = 0; i < data.ColumnCount; i++)
            {
                Vector<double> col_vec = data.Column(i);

                // A column whose maximum equals its minimum holds one repeated value. It is set
                // aside because min-max scaling would divide by zero on it, and it would add
                // nothing to any window distance.
                if (col_vec.Max() == col_vec.Min())
                {
                    // same_flag is only ever set here and never cleared, so it is true if any
                    // column was constant.
                    same_flag = true;
                    same_value_array[i] = true;
                    same_values[i] = col_vec.Max();
                }
                else
                {
                    same_value_array[i] = false;
                    same_values[i] = 0;
                }
            }

            // Copies the non-constant columns left to right: the first one starts the matrix and
            // the rest are appended, keeping their original relative order.
            bool first = true;
            Matrix<double> data_cut_down = new DenseMatrix(1, 1);

            if (same_flag == true)
            {
                for (int i = 0; i < data.ColumnCount; i++)
                {
                    if (first == true && same_value_array[i] == false)
                    {
                        data_cut_down = data.SubMatrix(0, data.RowCount, i, 1);
                        first = false;
                    }
                    else if (first == false && same_value_array[i] == false)
                    {
                        data_cut_down = data_cut_down.Append(data.SubMatrix(0, data.RowCount, i, 1));
                    }
                }
            }
            else
            {
                data_cut_down = data;
            }

            // Every constructor sets scaled to true and scale_type to 2, so in practice each
            // column is mapped onto [0, 1] by its own minimum and maximum.
            if (scaled == true)
            {
                scale(data_cut_down, scale_type, out scaledMatrix, out scaleminmax);
                saved_scaled_mat = scaledMatrix;
                saved_scaleminmax = scaleminmax;
                scaled_data = scaledMatrix;
            }
            else
            {
                scaled_data = data_cut_down;
            }

            // num_outputs is the reduced column count; forecasts are built at this width and
            // widened again only by Recombine_Output.
            num_outputs = scaled_data.ColumnCount;

            // With a held-out count n_ofs, the first n_ofs rows act as history and the rest as
            // evaluation rows. For 100 rows, n_ofs = 80 and lag 3: tune_inputs are rows 0 to 78,
            // tune_outputs rows 3 to 79, tune_test_inputs rows 77 to 79 (the last window of the
            // history) and tune_test_outputs rows 80 to 99.
            if(n_ofs > 0)
            {
                tune_inputs       = scaled_data.SubMatrix(        0, n_ofs - 1, 0, scaled_data.ColumnCount);
                tune_outputs      = scaled_data.SubMatrix(global_lag, n_ofs - global_lag, 0, scaled_data.ColumnCount); //this is only to compare errors
                tune_test_inputs  = scaled_data.SubMatrix( n_ofs - global_lag,          global_lag, 0, scaled_data.ColumnCount);
                tune_test_outputs = scaled_data.SubMatrix( n_ofs, scaled_data.RowCount - n_ofs, 0, scaled_data.ColumnCount);
            }
            // Window i of the training data is rows i to i + lag - 1 of inputs, and row i of
            // outputs is scaled row i + lag, the row right after that window. With 10 rows and lag
            // 3 there are 7 windows; the last covers rows 6 to 8 and is followed by row 9.
            // test_inputs is rows 7 to 9, the window whose successor is unknown.
            inputs     = scaled_data.SubMatrix(         0, scaled_data.RowCount - 1,          0, scaled_data.ColumnCount);
            outputs    = scaled_data.SubMatrix(global_lag, scaled_data.RowCount - global_lag, 0, scaled_data.ColumnCount);
            test_inputs= scaled_data.SubMatrix(scaled_data.RowCount - global_lag, global_lag, 0, scaled_data.ColumnCount);
   
        }

        /// <summary>
        /// Finds the global_k windows closest to input_to_test in two passes and returns their
        /// start rows, which are also the rows of the matching outputs. dist_vec receives the
        /// first-pass value for every candidate, indexed by row. final_dist_vec receives the
        /// second-pass distance of each chosen neighbour, in the same order as the returned
        /// indices, and the weighting in the callers relies on that pairing.
        /// </summary>
        private int[] nearest_neighbours(Matrix<double> inputs_train, Matrix<double> input_to_test, int k, out double[] dist_vec, out double[] final_dist_vec, bool out_of_sample = false)
        {
            Matrix<double> my_outputs = new DenseMatrix(1,1); 

            // The outputs matrix is used only for its row count, which fixes how many candidate
            // windows are scored; out_of_sample switches to the shorter tuning history.
            if (out_of_sample == true)
            {
                my_outputs = tune_outputs;
            }
            else
            {
                my_outputs = outputs;
            }



            int[] indices         = new int[global_k];
            dist_vec = new double[my_outputs.RowCount];
            int[] temp_indices    = new int[my_outputs.RowCount];
            double[] temp_vals   = new double[my_outputs.RowCount];
            final_dist_vec    = new double[global_k];

            // First pass: scores every candidate window against the test window.
            for (int i = 0; i < my_outputs.RowCount; i++)
            {
                dist_vec[i] = 0;
                if (corr1 == true)
                {
                    // Correlation over the whole window at once; a higher value means closer,
                    // hence the sign flip below before sorting.
                    dist_vec[i] = correlation_fn( inputs_train.SubMatrix(i, global_lag, 0, inputs_train.ColumnCount), input_to_test.SubMatrix(0, global_lag, 0, input_to_test.ColumnCount) );
                }
                else
                {
                    // Otherwise distance_fn compares one column at a time, each taken as a 1 by
                    // lag row vector, and the per-column distances are summed.
                    for (int k_k = 0; k_k < inputs_train.ColumnCount; k_k++)
                    {
                        dist_vec[i] += distance_fn(inputs_train.SubMatrix(i, global_lag, k_k, 1).Transpose(),  input_to_test.SubMatrix(0, global_lag, k_k, 1).Transpose(),dist_type);
                    }
                }
                // temp_vals is a separate copy so that sorting leaves dist_vec in row order for
                // the callers' exact-match test.
                if (corr1 == true)
                {        
                    temp_vals[i] = -1 * dist_vec[i];
                }
            else
                {
                    temp_vals[i] = dist_vec[i];
                }
                temp_indices[i] = i;
            }

            // Sorts the scores ascending and carries the row numbers along, so temp_indices[0] is
            // the best candidate.
            Array.Sort<double, int>( temp_vals, temp_indices);

            // The first pass only shortlists three times the neighbour count, for example 9
            // windows when global_k is 3. The history must offer at least that many windows, or
            // the copy below runs past the end of the sorted arrays.
            int num_from_first_tier = 3*global_k;

            int[] indices_second_iteration = new int[num_from_first_tier];
            for (int i = 0; i < num_from_first_tier; i++)
            {
                indices_second_iteration[i] = temp_indices[i];
            }

            double[] dist_vec2    = new double[num_from_first_tier];
            int[] final_indices   = new int[num_from_first_tier];

            // Second pass: rescores just the shortlist, possibly with a different measure; every
            // constructor sets corr2, so by default this is correlation.
            for (int i = 0; i < num_from_first_tier; i++)
            {
                dist_vec2[i] = 0;
                if (corr2 == true)
                {
                    // Negated so that the ascending sort puts the highest correlation first.
                    dist_vec2[i] = -1 * correlation_fn( inputs_train.SubMatrix(indices_second_iteration[i], global_lag, 0, inputs_train.ColumnCount), input_to_test.SubMatrix(0, global_lag, 0, input_to_test.ColumnCount) );
                }
                else
                {
                    for (int k_k = 0; k_k < inputs_train.ColumnCount; k_k++)
                    {
                        dist_vec2[i] += distance_fn(inputs_train.SubMatrix( indices_second_iteration[i], global_lag, k_k, 1).Transpose(),  input_to_test.SubMatrix(0, global_lag, k_k, 1).Transpose(),dist_type2);
                    }
                }

                final_indices[i] = indices_second_iteration[i];
            }

            // Sorting dist_vec2 together with final_indices keeps each distance paired with its
            // row.
            Array.Sort<double, int>( dist_vec2, final_indices);

            // Keeps the best global_k after the second pass.
            for (int k_k = 0; k_k < global_k; k_k++)
            {
                indices[k_k] = final_indices[k_k];
                // With corr2, dist_vec2 holds negated correlations, so a correlation of 0.9
                // becomes a distance of about 0.1 and a weight of about 10, while a correlation of
                // -1 gives about 2.
                if (corr2 == true)
                {
                    //the weights take 1/d, so turn the correlation into the distance 1 - corr (kept above zero)
                    final_dist_vec[k_k] = 1 + dist_vec2[k_k] + 0.000001;
                }
                else
                {
                    final_dist_vec[k_k] = dist_vec2[k_k];
                }
            }
            
            return indices;
        }

        /// <summary>
        /// Returns one correlation between two equally sized matrices, treated as a single flat
        /// list of cells. Each matrix is shifted by the mean of all its cells (mean2), not column
        /// by column; the summed cross products are then divided by the square root of the two
        /// summed squares. For [1, 2, 3] against [2, 4, 6] the deviations are [-1, 0, 1] and [-2,
        /// 0, 2], giving 4 / sqrt(2 * 8) = 1. The result lies in [-1, 1].
        /// </summary>
        private double correlation_fn(Matrix<double> mat1, Matrix<double> mat2)
        {
            //first create the demeaned matrices
            mat1 = mat1 - mean2(mat1);
            mat2 = mat2 - mean2(mat2);

            //then, calculate the correlation, i.e. the sum of the pointwise product divided by
            //the constituent standard deviations

            double result = sum_fn(pointwise_mult(mat1, mat2))/Math.Sqrt(sum_fn(pointwise_mult(mat1, mat1))*sum_fn(pointwise_mult(mat2, mat2)));

            //a flat window has nothing to correlate, so it counts as uncorrelated
            if (double.IsNaN(result))
            {
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Compares two 1 by m row vectors, where m is the window length. Type 1 is the Euclidean
        /// distance: [0.2, 0.5, 0.4] against [0.1, 0.5, 0.6] gives sqrt(0.01 + 0 + 0.04), about
        /// 0.224. Type 2 turns a covariance-like score into a distance, and any other type returns
        /// 0.
        /// </summary>
        private double distance_fn(Matrix<double> point, Matrix<double> other_point, int type)
        {
            int m = point.ColumnCount;

            double result = 0;
            switch (type)
            {
                case 1:
                    for (int i = 0; i < m; i++)
                    {
                        result += Math.Pow((point[0,i]-other_point[0,i]),2);
                    }
                    result = Math.Sqrt(result);
                    break;
                case 2:
                    // Type 2 uses population means and standard deviations; the 0.000001 added to
                    // each deviation keeps a flat window from causing a division by zero.
                    double meanx = 0;
                    double meany = 0;

                    for (int i = 0; i < m; i++)
                    {
                        meanx += point[0,i];
                        meany += other_point[0,i];
                    }

                    meanx /= m;
                    meany /= m;

                    double stdx=0; double stdy=0;

                    for (int i = 0; i < m; i++)
                    {
                        stdx+=Math.Pow(point[0,i]-meanx, 2);
                        stdy+=Math.Pow(other_point[0, i] - meany, 2);
                    }

                    stdx = Math.Sqrt(stdx/m)+0.000001;
                    stdy = Math.Sqrt(stdy/m)+0.000001;

                    double sigmaxy = 0;
                    for (int i = 0; i < m; i++)
                    {
                        sigmaxy += (point[0,i]-meanx) * (other_point[0,i] - meany);
                    }

                    // sigmaxy is the summed cross products divided by the two standard deviations,
                    // and the returned value falls as it grows.
                    sigmaxy = sigmaxy / (stdx*stdy);

                    result = 2*(1-sigmaxy);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Mean of every cell of the matrix; an empty matrix divides 0 by 0 and yields NaN.
        /// </summary>
        private double mean2(Matrix<double> a)
        {
            double result = 0.0;
            for (int i = 0; i < a.RowCount; i++)
            {
                for (int j = 0; j < a.ColumnCount; j++)
                {
                    result += a[i,j];
                }
            }
            result /= (a.RowCount * a.ColumnCount);
            return result;
        }

        /// <summary>
        /// Cell-by-cell product sized by a; b must have at least as many rows and columns.
        /// </summary>
        private Matrix<double> pointwise_mult(Matrix<double> a, Matrix<double> b)
        {
            Matrix<double> result = new DenseMatrix(a.RowCount, a.ColumnCount);

            for (int i = 0; i < a.RowCount; i++)
            {
                for (int j = 0; j < a.ColumnCount; j++)
                {
                    result[i,j] = a[i,j] * b[i,j];
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all cells; 0 for an empty matrix.
        /// </summary>
        private double sum_fn(Matrix<double> mat)
        {
            double result = 0;
            for (int i = 0; i < mat.RowCount; i++)
            {
                for (int j = 0; j < mat.ColumnCount; j++)
                {
                    result += mat[i, j];
                }
            }

            return result;
        }

        /// <summary>
        /// Overwrites, in row 0 of data, each column listed in cols with the value in the same
        /// column of specified_data, so both matrices use the same reduced column numbering. It
        /// writes into data itself and returns that same matrix.
        /// </summary>
        public Matrix<double> Combine_specified_data_ofs(Matrix<double> data, int[] cols, Matrix<double> specified_data)
        {
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                data[0, cols[i]] = specified_data[0, cols[i]];
            }
            return data;

        }


        /// <summary>
        /// Replays the forecasting loop over the held-out rows using only the tuning history, and
        /// returns the mean squared error of the unscaled result; the constructors call it once
        /// when a held-out count is given. It consumes tune_test_inputs by sliding it forward and
        /// turns ofs_forecast into the unscaled full-width forecast, so a second call would not
        /// start from the same state.
        /// </summary>
        private double ForecastAhead_out_of_sample()
        {
            //the first thing to do is to reorder cols so that it uses the new indices dependent on the unused elements

            if (cols != null)
            {
                // Converts each listed original column index into its index among the non-constant
                // columns by subtracting the number of constant columns before it. With constant
                // columns 1 and 3 out of five, cols [2, 4] becomes [1, 2].
                int[] num_same_elements_before = new int[cols.GetLength(0)];

                for (int i = 0; i < cols.GetLength(0); i++)
                {
                    num_same_elements_before[i] = 0;
                }

                for (int i = 0; i < same_value_array.GetLength(0); i++)
                {
                    if (same_value_array[i] == true)
                    {
                        for (int j = 0; j < cols.GetLength(0); j++)
                        {
                            if (i < cols[j])
                            {
                                num_same_elements_before[j]++;
                            }
                        }
                    }
                }
                // The shift is written back into the cols field, so afterwards the field holds
                // reduced indices.
                for (int i = 0; i < cols.GetLength(0); i++)
                {
                    cols[i] = cols[i] - num_same_elements_before[i];
                }
            }

            //the outline of the algorithm is as follows. we have an inner loop within the existing loop. The number of
            //iterations of the outer (for) loop should be equal to the number of ofs points subject to evaluation


            //the first step of the inner loop is to find the closest nearest neighbour   

            int[] indices = new int[global_k];
            // Holds a 1-row placeholder until the first step replaces it.
            ofs_forecast = new DenseMatrix(1, num_outputs);

            //for 1 to number of outputs in of sample outputs (the number of evaluation points)

            
            int o = tune_test_outputs.RowCount;
            // One forecast row per held-out row; each step searches the tuning windows for the
            // current test window.
            for (int of_sample_iter = 0; of_sample_iter < o; of_sample_iter++)
            {
                double[] dist_vec = new double[tune_outputs.RowCount];
                double[] final_dist_vec = new double[tune_outputs.RowCount];
                indices = nearest_neighbours(tune_inputs, tune_test_inputs, global_k, out dist_vec, out final_dist_vec, true);

                Matrix<double> final_output = new DenseMatrix(1, num_outputs);
                double sum_of_weights=0;
             // iterating through the number which is required so that the result is the average (or some other measure)

             for (int i = 0; i < global_k; i++)
             {
                 //the below line corresponds to an exact match

                 if(dist_vec[indices[0]] == 0 && corr1 == false)
                 {
                     // When the top neighbour's first-pass distance is exactly 0, the test window
                     // repeats a stored window, so the row that followed it is used unchanged
                     // instead of a blend; the loop just writes that same row global_k times.
                     final_output = tune_outputs.SubMatrix(indices[0], 1, 0, tune_outputs.ColumnCount);
                 }
                 else
                 {
                     // With corr1 the first-pass values are correlations, and this branch copies
                     // the top neighbour's row when that value is exactly -1.
                     if(dist_vec[indices[0]] == -1 && corr1==true)
                     {
                         final_output = tune_outputs.SubMatrix(indices[0], 1, 0, tune_outputs.ColumnCount);
                     }
                     else
                     {
                         if (average == true)
                         {
                             final_output = final_output.Add(tune_outputs.SubMatrix(indices[i], 1, 0, tune_outputs.ColumnCount));
                         }
                         else
                         {
                             //if not using the average then its proportional to 1/d_i


                             final_output = final_output.Add(tune_outputs.SubMatrix(indices[i], 1, 0, tune_outputs.ColumnCount).Divide(final_dist_vec[i]));

                             // Each neighbour's following row is weighted by 1 / d, and the
                             // weights are summed so the later division makes them add up to 1.
                             // Distances 0.1 and 0.2 give weights 10 and 5, so the result is (10 *
                             // y1 + 5 * y2) / 15.
                             sum_of_weights += 1 / final_dist_vec[i];

                         }
                     }
                 }
             }

             //normalise the resulting expression
             if(dist_vec[indices[0]] == 0 && corr1 == false)
             {
             }
             else
             {
                 if(dist_vec[indices[0]] == -1 && corr1==true)
                 {
                 }
                 else
                 {
                     // The exact-match cases already hold a single row and are left as they are;
                     // otherwise the sum is divided by global_k for a plain mean, or by the summed
                     // weights.
                     if(average == true)
                     {
                         final_output = final_output.Divide(global_k);
                     }
                     else
                     {
                         final_output = final_output.Divide(sum_of_weights);
                     }
                 }
             }

             if(cols != null)
             {
                 // The listed columns are not forecast: their values are replaced with the actual
                 // held-out values of this step, still in scaled form, before the row is stored
                 // and fed back.
                 final_output = Combine_specified_data_ofs(final_output, cols, tune_test_outputs.SubMatrix(of_sample_iter, 1, 0, tune_test_outputs.ColumnCount));
             }

             //hold on to the final result to print it out

             if(of_sample_iter == 0)
             {
                 // The first step replaces the placeholder; later steps stack their row below it.
                 ofs_forecast = final_output;
             }           
             else
             {
                 ofs_forecast = ofs_forecast.Stack(final_output);
             }

             // After every step except the last, the window slides by one row: its oldest row is
             // dropped and the row just forecast is appended, so later steps build on earlier
             // forecasts. With lag 1 the window is just the new row.
             if (of_sample_iter < o-1)
             {

                 //reform the train_input (for next time)
                 if (global_lag == 1)
                 {
                     tune_test_inputs = ofs_forecast.SubMatrix(of_sample_iter, 1, 0, ofs_forecast.ColumnCount);
                 }
                 else
                 {
                     tune_test_inputs = tune_test_inputs.SubMatrix(1, global_lag - 1, 0, tune_test_inputs.ColumnCount).Stack(ofs_forecast.SubMatrix(of_sample_iter, 1, 0, ofs_forecast.ColumnCount));

                 }
             }

            }

            double current_ofs_mse = 0;

            //need to check if ofs ness
           if(n_ofs > 0)
             {
                 // A big_K other than -1 limits scoring to the first big_K columns of the restored
                 // full-width data, in the original column order.
                 if (big_K != -1)
                 {

                         //this is for the collation of results

                         Matrix<double> a_temp = new DenseMatrix(1,1);
                         Matrix<double> a_temp_two = new DenseMatrix(1,1);


                         // Both the actual and the forecast rows are unscaled and widened before
                         // comparison, so the error is in the data's own units and the restored
                         // constant columns contribute zero error.
                         reverse_scale(tune_test_outputs,saved_scaleminmax,out a_temp);

                         reverse_scale(ofs_forecast,saved_scaleminmax,out a_temp_two);

                         ofs_forecast = Recombine_Output(a_temp_two);
                         a_temp = Recombine_Output(a_temp);

                         Matrix<double> a_temp_three = ofs_forecast.SubMatrix(0, ofs_forecast.RowCount, 0, big_K) - a_temp.SubMatrix(0, a_temp.RowCount, 0, big_K);

                         // The correlation treats all compared cells as one list (see
                         // correlation_fn).
                         OutofSampleCorr = correlation_fn(ofs_forecast.SubMatrix(0, ofs_forecast.RowCount, 0, big_K),a_temp.SubMatrix(0,a_temp.RowCount,0,big_K));

                         for (int i = 0; i < a_temp_three.ColumnCount; i++)
                         {
                             // Each column's squared errors are summed through the product of its
                             // transpose with itself, which is a 1 by 1 matrix.
                             current_ofs_mse += (a_temp_three.SubMatrix(0, a_temp_three.RowCount, i, 1).Transpose() * a_temp_three.SubMatrix(0, a_temp_three.RowCount, i, 1))[0,0];
                         }
                         // Averaged over every compared cell: errors 1 and 3 in one column over
                         // two rows give (1 + 9) / 2 = 5.
                         current_ofs_mse /= (a_temp_three.RowCount * (big_K));

                         OutofSampleMSE = current_ofs_mse;

                 }
                 else
                 {
                         //this is for the collation of results

                         Matrix<double> a_temp = new DenseMatrix(1,1);
                         Matrix<double> a_temp_two = new DenseMatrix(1,1);

                         reverse_scale(tune_test_outputs,saved_scaleminmax,out a_temp);

                         reverse_scale(ofs_forecast,saved_scaleminmax,out a_temp_two);

                         ofs_forecast = Recombine_Output(a_temp_two);
                         a_temp = Recombine_Output(a_temp);

                         // Same scoring as above, over all columns.
                         Matrix<double> a_temp_three = ofs_forecast - a_temp;

                         OutofSampleCorr = correlation_fn(ofs_forecast,a_temp);

                         for (int i = 0; i < a_temp_three.ColumnCount; i++)
                         {
                             current_ofs_mse += (a_temp_three.SubMatrix(0, a_temp_three.RowCount, i, 1).Transpose() * a_temp_three.SubMatrix(0, a_temp_three.RowCount, i, 1))[0,0];
                         }

                         current_ofs_mse /= (a_temp_three.RowCount*a_temp_three.ColumnCount);

                         OutofSampleMSE = current_ofs_mse;
                }
            }

           // Stays 0 when no held-out count was set.
           return current_ofs_mse;
        }


        /// <summary>
        /// Unlike Combine_specified_data_ofs, the replacement for cols[i] is read from column i of
        /// specified_data, so the supplied matrix holds only the listed columns, in the order of
        /// cols. data is changed in place and returned.
        /// </summary>
        public Matrix<double> Combine_specified_data(Matrix<double> data, int[] cols, Matrix<double> specified_data)
        {
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                data[0, cols[i]] = specified_data[0, i];
            }
            return data;
        }

        /// <summary>
        /// Forecasts horizon rows from the end of the full data while forcing the columns in cols
        /// to follow specified_data. Row h of specified_data supplies step h in raw units, one
        /// column per entry of cols, so it needs at least horizon rows. Each step's row has those
        /// columns overwritten before it is stored and fed back, so the given values steer later
        /// neighbour searches. The result is unscaled, widened to the original columns, stored in
        /// forecast and returned.
        /// </summary>
        public Matrix<double> ForecastAhead_scenario(int horizon, int[] cols, Matrix<double> specified_data)
        {
            // gives the input for the scenario data that we would like to include.
            int[] num_same_elements_before = new int[cols.GetLength(0)];

            for (int i = 0; i < cols.GetLength(0); i++)
            {
                num_same_elements_before[i]=0;
            }

            // Counts, for each listed column, the constant columns that precede it, as
            // ForecastAhead_out_of_sample does.
            for (int i = 0; i < same_value_array.GetLength(0); i++)
            {
                if (same_value_array[i] == true)
                {
                    for (int j = 0; j < cols.GetLength(0); j++)
                    {
                        if (i < cols[j])
                        {
                            num_same_elements_before[j]++;
                        }
                    }
                }
            }

            // Placeholder; scale_scenario replaces it through its out parameter.
            Matrix<double> spe_data = new DenseMatrix(specified_data.RowCount, specified_data.ColumnCount);

            // The caller's cols array is shifted to reduced indices in place; arrays are passed by
            // reference, so the caller sees the changed values afterwards.
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                cols[i] = cols[i] - num_same_elements_before[i];
            }

            // method is used to scale scenario data likely to be  used for conditioning forecast 
            scale_scenario(specified_data, out spe_data,saved_scaleminmax, cols);

            int[] indices = new int[global_k];
            forecast = new DenseMatrix(1, num_outputs);
            for (int h_zon = 0; h_zon < horizon; h_zon++)
            {
                double[] dist_vec = new double[(outputs.RowCount)];
                double[] final_dist_vec = new double[(outputs.RowCount)];
                // Searches the full history; the neighbour weighting and exact-match handling
                // below are the same as in ForecastAhead.
                indices = nearest_neighbours(inputs, test_inputs, global_k, out dist_vec, out final_dist_vec);
                Matrix<double> final_output = new DenseMatrix(1, num_outputs);
                double sum_of_weights = 0;
                for (int i = 0; i < global_k; i++)
                {
                    if (dist_vec[indices[0]] == 0 && corr1 == false)
                    {
                        final_output = outputs.SubMatrix(indices[0], 1, 0, outputs.ColumnCount);
                    }
                    else
                    {
                        if (dist_vec[indices[0]] == -1 && corr1 == true)
                        {
                            final_output = outputs.SubMatrix(indices[0], 1, 0, outputs.ColumnCount);
                        }
                        else
                        {
                            if (average == true)
                            {
                                final_output = final_output.Add(outputs.SubMatrix(indices[i], 1, 0, outputs.ColumnCount));
                            }
                            else
                            {
                                //if not using the average then its proportional to 1/d_i
                                final_output = final_output.Add(outputs.SubMatrix(indices[i], 1, 0, outputs.ColumnCount).Divide(final_dist_vec[i]));
                                sum_of_weights += 1 / final_dist_vec[i];
                            }
                        }
                    }
                }

                if (dist_vec[indices[0]] == 0 && corr1 == false)
                {
                }
                else
                {
                    if (dist_vec[indices[0]] == -1 && corr1 == true) { }
                    else
                    {
                        if (average == true)
                        {
                            final_output = final_output.Divide(global_k);
                        }
                        else
                        {
                            final_output = final_output.Divide(sum_of_weights);
                        }
                    }
                }

                // Row h_zon of spe_data is already scaled, so the overwritten values are in the
                // same units as the forecast row.
                final_output = Combine_specified_data(final_output, cols, spe_data.SubMatrix(h_zon, 1, 0, spe_data.ColumnCount));

                if (h_zon == 0)
                {
                    forecast = final_output;
                }
                else
                {
                    forecast = forecast.Stack(final_output);
                }

                // Slides the window as in ForecastAhead, so the overwritten scenario values enter
                // the next search.
                if (h_zon < horizon - 1)
                {
                    if (global_lag == 1)
                    {
                        test_inputs = forecast.SubMatrix(h_zon, 1, 0, forecast.ColumnCount);
                    }
                    else
                    {
                        test_inputs = test_inputs.SubMatrix(1, global_lag - 1, 0, test_inputs.ColumnCount).Stack(forecast.SubMatrix(h_zon, 1, 0, forecast.ColumnCount));
                    }
                }
            }

            // saved_scaleminmax covers only the reduced columns, so unscaling has to happen before
            // Recombine_Output restores the constant columns.
            if (scaled == true)
            {
                Matrix<double> a_temp = new DenseMatrix(1, 1);
                reverse_scale(forecast, saved_scaleminmax, out a_temp);
                forecast = a_temp;
            }

            forecast = Recombine_Output(forecast);

            return forecast;
        }

        /// <summary>
        /// Forecasts horizon rows past the end of the data and leaves them, unscaled and
        /// full-width, in forecast. Because test_inputs is overwritten as the window slides, a
        /// second call starts from the window this call left rather than from the last rows of the
        /// data. A horizon of 0 leaves the all-zero placeholder, which unscaling with the default
        /// [0, 1] scaling turns into each column's minimum.
        /// </summary>
        public void ForecastAhead(int horizon)
        {
            int[] indices = new int[global_k];
            forecast = new DenseMatrix(1, num_outputs);
            for (int h_zon = 0; h_zon < horizon; h_zon++)
            {
                double[] dist_vec = new double[(outputs.RowCount)];
                double[] final_dist_vec = new double[(outputs.RowCount)];
                // Compares the test window with every training window; the returned rows index
                // outputs directly.
                indices = nearest_neighbours(inputs,test_inputs,global_k, out dist_vec, out final_dist_vec);
                Matrix<double> final_output = new DenseMatrix(1, num_outputs);

                double sum_of_weights=0;

                //iterating through the number which is required so that the result is the average (or some other measure)


                for (int i = 0; i < global_k; i++)
                {
                    //the below line corresponds to an exact match

                    if(dist_vec[indices[0]] == 0 && corr1 == false)
                    {
                        final_output = outputs.SubMatrix(indices[0], 1, 0, outputs.ColumnCount);
                    }
                    else
                    {
                        if (dist_vec[indices[0]] == -1 && corr1 == true)
                        {
                            final_output = outputs.SubMatrix(indices[0], 1, 0, outputs.ColumnCount);
                        }
                        else
                        {
                            if(average == true)
                            {
                                final_output = final_output.Add(outputs.SubMatrix(indices[i], 1, 0, outputs.ColumnCount));
                            }
                            else
                            {
                                //if not using the average then its proportional to 1/d_i

                                final_output = final_output.Add(outputs.SubMatrix(indices[i], 1, 0, outputs.ColumnCount).Divide(final_dist_vec[i]));

                                //very important that dist_vec is in the same order as outputs and indices.

                                sum_of_weights+=1/final_dist_vec[i];
                            }
                        }
                    }
                }

                //normalise the resulting expression

                if (dist_vec[indices[0]] == 0 && corr1 == false)
                {
                }
                else
                {
                    if (dist_vec[indices[0]] == -1 && corr1 == true)
                    {
                    }
                    else
                    {
                        if (average == true)
                        {
                            final_output = final_output.Divide(global_k);
                        }
                        else
                        {
                            // Dividing by the summed weights makes them add up to 1, so with
                            // positive distances each column of the result stays within the range
                            // of the neighbours' rows.
                            final_output = final_output.Divide(sum_of_weights);
                        }
                    }
                }

                if(h_zon == 0)
                {
                    forecast = final_output;
                }
                else
                {
                    forecast = forecast.Stack(final_output);
                }                

                if (h_zon < horizon-1)
                {
                    if (global_lag == 1)
                    {
                        // With lag 1 the new window is just the row forecast at this step.
                        test_inputs = forecast.SubMatrix(h_zon, 1, 0, forecast.ColumnCount);
                    }
                    else
                    {
                        // Drops the oldest row and appends the new forecast row: with lag 3,
                        // window rows [r1, r2, r3] become [r2, r3, f].
                        test_inputs = test_inputs.SubMatrix(1, global_lag - 1, 0, test_inputs.ColumnCount).Stack(forecast.SubMatrix(h_zon, 1, 0, forecast.ColumnCount));
                    }
                }
            }

            if(scaled==true)
            {
                Matrix<double> a_temp = new DenseMatrix(1,1);
                reverse_scale(forecast, saved_scaleminmax, out a_temp);
                forecast = a_temp;
            }

            // Restores constant columns only after unscaling, because saved_scaleminmax covers
            // only the reduced columns.
            forecast = Recombine_Output(forecast);
        }

        /// <summary>
        /// Latest unscaled, full-width forecast, one row per step, written by ForecastAhead and
        /// ForecastAhead_scenario.
        /// </summary>
        public Matrix<double> forecast;
        public Matrix<double> reversed_output;

        private Matrix<double> saved_scaled_mat;
        /// <summary>
        /// One column per reduced data column: row 0 holds the scaling type code, and rows 1 and 2
        /// hold the minimum and maximum; row 1 holds the mean for types 3 and 4, and row 2 the
        /// standard deviation for type 3.
        /// </summary>
        private Matrix<double> saved_scaleminmax;
        private bool scaled;


        //essentially, we want to process the data as it comes in when importing reference or output data.
        //it would be wise to store some scale factor for the input data. With this factor we can rescale the
        //the inputs to what they should be.

        private int global_k;
        /// <summary>
        /// Measure codes for distance_fn: dist_type for the first pass, dist_type2 for the second
        /// pass when corr2 is off.
        /// </summary>
        private int dist_type;
        private int dist_type2;
        /// <summary>
        /// Scaled, reduced-width splits from Build_input_outputs: window i of inputs is followed by
        /// row i of outputs, and test_inputs is slid forward by the forecasting loops.
        /// </summary>
        private Matrix<double> inputs;
        private Matrix<double> outputs;
        private Matrix<double> test_inputs;

        //This is the tuning stage (choosing the number of neigbhours)

        private Matrix<double> tune_inputs;
        /// <summary>
        /// The same splits restricted to the history before the held-out rows, plus the held-out
        /// rows themselves in tune_test_outputs.
        /// </summary>
        private Matrix<double> tune_outputs;
        private Matrix<double> tune_test_inputs;
        private Matrix<double> tune_test_outputs;

        /// <summary>
        /// Window length in rows, used for both the search windows and the sliding test window.
        /// </summary>
        private int global_lag;

        /// <summary>
        /// Column count after constant columns are removed.
        /// </summary>
        private int num_outputs;

        private bool same_flag;
        /// <summary>
        /// Per original column: whether it was constant, and its value if so (0 otherwise).
        /// </summary>
        private bool[] same_value_array;
        private double[] same_values;

        private int scale_type;
        /// <summary>
        /// When set, the first or the second pass ranks windows by correlation instead of
        /// distance_fn.
        /// </summary>
        private bool corr1;
        private bool corr2;
        /// <summary>
        /// When set, the neighbours' rows are averaged equally instead of weighted by 1 / distance.
        /// </summary>
        private bool average;

        /// <summary>
        /// Number of leading rows used as history in the held-out test; 0 turns the test off.
        /// </summary>
        private int n_ofs;
        /// <summary>
        /// Mean squared error of the held-out test, in unscaled units.
        /// </summary>
        public double OutofSampleMSE;
        /// <summary>
        /// Held-out forecast: scaled and reduced during the loop, then unscaled and full-width once
        /// scoring is done.
        /// </summary>
        public Matrix<double> ofs_forecast;


        /// <summary>
        /// Columns whose actual held-out values replace the forecast during the held-out test; null
        /// means none.
        /// </summary>
        private int[] cols;

        /// <summary>
        /// -1 scores all columns; any other value scores only the first big_K columns.
        /// </summary>
        private int big_K;

        /// <summary>
        /// Correlation between the held-out forecast and the actual rows over the scored columns.
        /// </summary>
        public double OutofSampleCorr;

        /// <summary>
        /// Builds the splits for forecasting only, with the given neighbour count and window
        /// length; no held-out test runs.
        /// </summary>
        public KNN_pattern_matching(Matrix<double> data, int k, int lag)
        {
            scaled = true;
            global_lag = lag;
            global_k = k;
            scale_type = 2;
            corr1 = false;
            corr2 = true; //past data of the same lag is taken to be of importance 
            average = false; //averaging is the suboptimal method of choice here
            n_ofs = 0; //0 means that we are not conducting any rigorous testing (using a held back data set)
            big_K = -1;
            // Build_input_outputs reads scaled, scale_type, global_lag and n_ofs, so those must be
            // set before it is called.
            Build_input_outputs(data);

            dist_type = 1;  //1 means L2 and 2 means using the correlation function
            dist_type2 = 1; //dist_type is used for evaluating the neighbourhood (to see if you are in a suitable neighbourhood)
        }

        /// <summary>
        /// Also runs the held-out test when num_out_of_sample is above 0, scoring all columns.
        /// </summary>
        public KNN_pattern_matching(Matrix<double> data, int num_out_of_sample, int k, int lag, int[] input_cols = null)
        {
            scaled = true;
            global_lag = lag;
            global_k = k;
            scale_type = 2;
            corr1 = false;
            corr2 = true;
            average = false;
            n_ofs = num_out_of_sample;

            Build_input_outputs(data);

            //initially just build L2 distance comparison

            dist_type = 1;
            dist_type2 = 1;

            cols = input_cols;

            big_K = -1;

            // The test runs last because it reads dist_type, cols and big_K, which are set above.
            if (n_ofs > 0)
            {
                OutofSampleMSE = ForecastAhead_out_of_sample();
            }
        }

        /// <summary>
        /// Same as the previous constructor, but scoring only the first K_from_outside columns.
        /// </summary>
        public KNN_pattern_matching(Matrix<double> data, int num_out_of_sample, int k, int lag, int K_from_outside, int[] input_cols = null)
        {
            scaled = true;
            global_lag = lag;
            global_k = k;
            scale_type = 2;
            corr1 = false;
            corr2 = true;
            average = false;
            n_ofs = num_out_of_sample;

            big_K = K_from_outside;

            Build_input_outputs(data);

            //initially just build L2 distance comparison

            dist_type = 1;
            dist_type2 = 1;
            
            cols = input_cols;

            if (n_ofs > 0)
            {
                OutofSampleMSE = ForecastAhead_out_of_sample();
            }
        }

        /// <summary>
        /// Uses a fixed window of 3 rows and 3 neighbours, scoring all columns.
        /// </summary>
        public KNN_pattern_matching(Matrix<double> data, int num_out_of_sample, int[] input_cols = null)
        {
            scaled = true;

            global_lag = 3;
            global_k = 3;
            scale_type = 2;
            corr1 = false;
            corr2 = true;
            average = false;
            n_ofs = num_out_of_sample;
            Build_input_outputs(data);

            //initially just build L2 distance comparison

            dist_type = 1;
            dist_type2 = 1;
            
            cols = input_cols;

            big_K = -1;

            if (n_ofs > 0)
            {
                OutofSampleMSE = ForecastAhead_out_of_sample();
            }
        }

        /// <summary>
        /// Fixed window and neighbour count of 3, with scoring limited to the first K_from_outside
        /// columns.
        /// </summary>
        public KNN_pattern_matching(Matrix<double> data, int num_out_of_sample, int K_from_outside, bool not_lag, int[] input_cols = null)
        {
            scaled = true;

            global_lag = 3;
            global_k = 3;
            scale_type = 2;
            corr1 = false;
            corr2 = true;
            average = false;
            n_ofs = num_out_of_sample;
            big_K = K_from_outside;

            Build_input_outputs(data);

            //initially just build L2 distance comparison

            dist_type = 1;
            dist_type2 = 1;

            cols = input_cols;

            if (n_ofs > 0)
            {
                OutofSampleMSE = ForecastAhead_out_of_sample();
            }
        }

        /// <summary>
        /// Fixed window and neighbour count of 3, and no held-out test.
        /// </summary>
        public KNN_pattern_matching(Matrix<double> data)
        {
            scaled = true;
            global_lag = 3;

            global_k = 3;
            scale_type = 2;
            corr1 = false;
            corr2 = true;
            average = false;
            n_ofs = 0;
            big_K = -1;

            Build_input_outputs(data);
            //initially just build L2 distance comparison

            dist_type = 1;
            dist_type2 = 1;
        }

        /// <summary>
        /// Scales supplied raw values with the stored minimum and maximum of the matching reduced
        /// column, mapping onto [0, 1] as scale type 2 does. Column i of m belongs to reduced
        /// column cols[i], so cols must already be shifted. With a stored range of 2 to 6, a value
        /// of 5 becomes 0.75, and values outside the stored range fall outside [0, 1].
        /// </summary>
        private void scale_scenario(Matrix<double> m, out Matrix<double> scaled_specified_data, Matrix<double> saved_scaleminmax, int[] cols)
        {
            scaled_specified_data = new DenseMatrix(m.RowCount, m.ColumnCount);


            int up = 1;
            int low = 0;

            for (int i = 0; i < cols.GetLength(0); i++)
            {
                Vector<double> new_vec = m.Column(i);
                double minimum = saved_scaleminmax[1, cols[i]];
                double maximum = saved_scaleminmax[2, cols[i]];

                Matrix<double> final_result = ((up - low) * (new_vec - minimum) / (maximum - minimum) + low).ToColumnMatrix();
                scaled_specified_data.SetSubMatrix(0, m.RowCount, i, 1, final_result);
            }
        }

        /// <summary>
        /// Scales each column on its own and records how, so reverse_scale can undo it. Type 1 maps
        /// a column onto [-1, 1], type 2 onto [0, 1], type 3 to zero mean and unit standard
        /// deviation, and type 4 to zero mean; any other type leaves the column at zero. For type
        /// 2, the column [2, 4, 6] becomes [0, 0.5, 1], with 2 and 6 stored.
        /// </summary>
        private void scale(Matrix<double> m, int type, out Matrix<double> scaledMatrix, out Matrix<double> scaleminmax)
        {
            scaledMatrix = new DenseMatrix(m.RowCount, m.ColumnCount);

            scaleminmax = new DenseMatrix(3, m.ColumnCount);
            for (int i = 0; i < m.ColumnCount; i++)
            {
                Vector<double> new_vec = m.Column(i);
                // Mean, standard deviation, minimum and maximum all come from the statistics
                // library's one summary of the column.
                MathNet.Numerics.Statistics.DescriptiveStatistics stats = new DescriptiveStatistics(new_vec, false);

                double mean = stats.Mean;

                Vector<double> zero_mean_vec = new_vec.Subtract(mean);


                double std_dev = stats.StandardDeviation;
                Matrix<double> zero_mean_unit_variance = zero_mean_vec.Divide(std_dev).ToColumnMatrix();

                // Rows 1 and 2 first receive the minimum and maximum; types 3 and 4 overwrite them
                // below.
                scaleminmax[1, i] = stats.Minimum;
                scaleminmax[2, i] = stats.Maximum;

                double minimum = scaleminmax[1, i];
                double maximum = scaleminmax[2, i];

                switch (type)
                {
                    case 1:
                        const int up = 1;
                        const int low = -1;
                        Vector<double> final_return = (up - low) * (new_vec - minimum) / (maximum - minimum) + low;
                        scaleminmax[0, i] = 1;
                        scaledMatrix.SetSubMatrix(0, m.RowCount, i, 1, final_return.ToColumnMatrix());
                        break;
                    case 2:
                        const int up2 = 1;
                        const int low2 = 0;
                        Vector<double> final_return2 = (up2 - low2) * (new_vec - minimum) / (maximum - minimum) + low2;
                        scaleminmax[0, i] = 2;
                        scaledMatrix.SetSubMatrix(0, m.RowCount, i, 1, final_return2.ToColumnMatrix());
                        break;
                    case 3:
                        scaledMatrix.SetSubMatrix(0, m.RowCount, i, 1, zero_mean_unit_variance);
                        scaleminmax[0, i] = 3;
                        scaleminmax[1, i] = mean;
                        scaleminmax[2, i] = std_dev;
                        break;
                    case 4:
                        scaledMatrix.SetSubMatrix(0, m.RowCount, i, 1, zero_mean_vec.ToColumnMatrix());
                        scaleminmax[0, i] = 4;
                        scaleminmax[1, i] = mean;
                        break;
                }
            }
        }

        /// <summary>
        /// Inverts scale column by column using the stored parameters; scaledMatrix must have the
        /// same reduced columns as the table. Type 2 example: 0.5 with minimum 2 and maximum 6
        /// gives 0.5 * 4 + 2 = 4.
        /// </summary>
        private void reverse_scale(Matrix<double> scaledMatrix, Matrix<double> scaleminmax, out Matrix<double> reversed_scale)
        {
            reversed_scale = new DenseMatrix(scaledMatrix.RowCount, scaledMatrix.ColumnCount);

            //the type of scaling used is denoted by the first symbol in the
            //first row of the scalemix table. we need to check this first so as to know the scaling
            //and thus the proper form of the reverse scaling function

            int scaleType = (int)scaleminmax[0, 0];

            for (int i = 0; i < reversed_scale.ColumnCount; i++)
            {
                switch (scaleType)
                {
                    case 1:
                        const int low = -1;
                        const int up = 1;

                        double minimum = scaleminmax[1, i];
                        double maximum = scaleminmax[2, i];
                        Vector<double> new_vec = scaledMatrix.Column(i);
                        Vector<double> final_return = (new_vec - low) * (maximum - minimum) / (up - low) + minimum;
                        reversed_scale.SetSubMatrix(0, reversed_scale.RowCount, i, 1, final_return.ToColumnMatrix());

                        break;
                    case 2:
                        const int low2 = 0;
                        const int up2 = 1;

                        double minimum2 = scaleminmax[1, i];
                        double maximum2 = scaleminmax[2, i];
                        Vector<double> new_vec2 = scaledMatrix.Column(i);
                        Vector<double> final_return2 = (new_vec2 - low2) * (maximum2 - minimum2) / (up2 - low2) + minimum2;
                        reversed_scale.SetSubMatrix(0, reversed_scale.RowCount, i, 1, final_return2.ToColumnMatrix());

                        break;
                    case 3:
                        double mean3 = scaleminmax[1, i];
                        double std_dev3 = scaleminmax[2, i];

                        Vector<double> another_vec = scaledMatrix.Column(i);

                        // Type 3 multiplies by the stored standard deviation and adds the mean
                        // back.
                        Matrix<double> bits_to_the_left_hand_side = another_vec.Multiply(std_dev3).ToColumnMatrix();
                       

                        Matrix<double> final_matrix = bits_to_the_left_hand_side.Add(mean3);


                        reversed_scale.SetSubMatrix(0, reversed_scale.RowCount, i, 1, final_matrix);
                        break;
                    case 4:
                        double mean4 = scaleminmax[1, i];

                        Vector<double> another_vec2 = scaledMatrix.Column(i);

                        // Type 4 only adds the mean back.
                        Matrix<double> bits_to_the_left_hand_side2 = another_vec2.ToColumnMatrix();
                        
                        Matrix<double> final_matrix2 = bits_to_the_left_hand_side2.Add(mean4);
                        
                        reversed_scale.SetSubMatrix(0, reversed_scale.RowCount, i, 1, final_matrix2);
                        
                        break;
                }
            }
        }

    }
}
