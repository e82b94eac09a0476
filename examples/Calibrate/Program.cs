/*
 * Runs a magnetometer calibration over a CSV file. Each line is parsed into six invariant-culture
 * doubles and passed to AddReading in file order. The percentage is printed whenever it changes,
 * and reading stops at the first Complete status. The final status is always printed, but
 * parameters are printed, space-separated, only when the calibration completed.
 */
using System;
using System.Globalization;
using System.IO;
using TorteDex.Algorithms;

namespace TorteDex.Examples
{
    /// <summary>
    /// Calibrates a magnetometer from a file of readings, one "mx,my,mz,ax,ay,az" a line.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: READINGS.csv [FIRMWARE_VERSION] [NUMBER_OF_MEASUREMENTS].
        /// </summary>
        public static void Main(string[] args)
        {
            var calibration = new MagneticHardSoftIronCalibration();

            if (args.Length > 2)
            {
                // Set before any reading is added, so the whole run uses the given count; a
                // non-integer argument throws.
                calibration.NumberOfMeasurements = Int32.Parse(args[2], CultureInfo.InvariantCulture);
            }

            // Starts below any real percentage so the first reading always prints, even at 0%.
            int lastPercent = -1;

            foreach (string line in File.ReadLines(args[0]))
            {
                string[] fields = line.Split(',');
                var reading = new double[6];

                for (int i = 0; i < 6; ++i)
                {
                    // A line with fewer than six fields, or a non-numeric field, throws and ends
                    // the run; fields past the sixth are ignored.
                    reading[i] = Double.Parse(fields[i], CultureInfo.InvariantCulture);
                }

                calibration.AddReading(reading);

                // Print the progress each time it changes.
                if (calibration.PercentComplete != lastPercent)
                {
                    lastPercent = calibration.PercentComplete;
                    Console.WriteLine(lastPercent + "%");
                }

                if (calibration.CalibrationStatus == MagneticHardSoftIronCalibration.Status.Complete)
                {
                    break;
                }
            }

            Console.WriteLine(calibration.CalibrationStatus);

            if (calibration.CalibrationStatus == MagneticHardSoftIronCalibration.Status.Complete)
            {
                // With a firmware argument the parameters go through GetCalibrationParameters,
                // which the tests show negating the last three for version 8.
                double[] parameters = args.Length > 1 ? calibration.GetCalibrationParameters(args[1]) : calibration.CalibrationParameters;
                var texts = new string[parameters.Length];

                for (int i = 0; i < parameters.Length; ++i)
                {
                    texts[i] = parameters[i].ToString(CultureInfo.InvariantCulture);
                }

                Console.WriteLine(String.Join(" ", texts));
            }
        }
    }
}
