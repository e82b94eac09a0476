/*
 * Checks MagneticHardSoftIronCalibration against synthetic readings built from a known soft-iron
 * matrix and hard-iron offset. A full run must recover both within 0.02, and readings with
 * accelerometer magnitude far from 9.81 must not advance it. PercentComplete must never fall and
 * may reach 100 only on the completing reading, a smaller NumberOfMeasurements must finish sooner,
 * and firmware version 8 must negate the offset. FeedUntilComplete drives each run from the same
 * seeded sequence.
 */
using System;
using System.Collections.Generic;
using TorteDex.Algorithms;
using TorteDex.Maths.LinearAlgebra;
using Xunit;

namespace TorteDex.Tests
{
    public class MagneticHardSoftIronCalibrationTests
    {
        // A known symmetric soft-iron matrix and hard-iron offset.
        private static readonly double[,] SoftIron =
        {
            { 1.08, 0.04, -0.03 },
            { 0.04, 0.94, 0.02 },
            { -0.03, 0.02, 1.05 }
        };

        private static readonly double[] Offset = { 0.3, -0.2, 0.15 };

        // Readings m = M^-1 h + o for fields h of magnitude 1.788 spread over the sphere, with gravity of 9.81.
        private static List<double[]> MakeReadings(int count)
        {
            // A fixed seed makes every call return the same sequence, so runs in different tests
            // see identical readings.
            var random = new Random(7);
            var inverse = new Matrix(SoftIron).ComputeInverse();
            var readings = new List<double[]>();

            for (int n = 0; n < count; ++n)
            {
                // A uniform z in [-1, 1] with a uniform angle spreads directions evenly over the
                // unit sphere; for example, z = 0 gives a point on the equator.
                double z = 2 * random.NextDouble() - 1;
                double angle = 2 * Math.PI * random.NextDouble();
                double radius = Math.Sqrt(1 - z * z);
                double[] h = { 1.788 * radius * Math.Cos(angle), 1.788 * radius * Math.Sin(angle), 1.788 * z };
                // Gravity (0, 9.81z, 9.81·radius) always has magnitude 9.81 because z² + radius² =
                // 1, so every reading lands at normal gravity.
                var reading = new double[] { Offset[0], Offset[1], Offset[2], 0, 9.81 * z, 9.81 * radius };

                for (int i = 0; i < 3; ++i)
                {
                    for (int j = 0; j < 3; ++j)
                    {
                        // Adds M^-1 h to the offset already stored, so applying SoftIron to the
                        // reading minus Offset gives back h.
                        reading[i] += inverse[i, j] * h[j];
                    }
                }

                readings.Add(reading);
            }

            return readings;
        }

        // Feeds readings until the calibration completes; returns how many it took.
        private static int FeedUntilComplete(MagneticHardSoftIronCalibration calibration, List<int> percents)
        {
            int used = 0;

            foreach (var reading in MakeReadings(2000))
            {
                calibration.AddReading(reading);
                ++used;
                // The percentage is recorded after every reading, including the one that completes
                // the calibration.
                percents.Add(calibration.PercentComplete);

                if (calibration.CalibrationStatus == MagneticHardSoftIronCalibration.Status.Complete)
                {
                    break;
                }
            }

            return used;
        }

        [Fact]
        public void CalibrationRecoversSoftIronMatrixAndOffset()
        {
            var calibration = new MagneticHardSoftIronCalibration();

            FeedUntilComplete(calibration, new List<int>());

            Assert.Equal(MagneticHardSoftIronCalibration.Status.Complete, calibration.CalibrationStatus);
            double[] parameters = calibration.CalibrationParameters;

            for (int i = 0; i < 9; ++i)
            {
                // The first nine parameters are the matrix in row order: index i maps to row i /
                // 3, column i % 3, so index 5 is SoftIron[1, 2] = 0.02.
                Assert.InRange(parameters[i], SoftIron[i / 3, i % 3] - 0.02, SoftIron[i / 3, i % 3] + 0.02);
            }

            for (int i = 0; i < 3; ++i)
            {
                // Indices 9 to 11 hold the hard-iron offset.
                Assert.InRange(parameters[9 + i], Offset[i] - 0.02, Offset[i] + 0.02);
            }
        }

        [Fact]
        public void ReadingsOutsideGravityWindowChangeNothing()
        {
            var calibration = new MagneticHardSoftIronCalibration();

            for (int n = 0; n < 200; ++n)
            {
                // Accelerometer magnitude alternates between 0 and 11, both away from 9.81, so
                // none of the 200 readings may count.
                calibration.AddReading(new double[] { 0.5, 0.1, -0.2, 0, 0, n % 2 == 0 ? 0 : 11 });
            }

            Assert.Equal(0, calibration.PercentComplete);
            Assert.Equal(MagneticHardSoftIronCalibration.Status.Incomplete, calibration.CalibrationStatus);
        }

        [Fact]
        public void PercentCompleteRisesToHundredAtComplete()
        {
            var percents = new List<int>();

            FeedUntilComplete(new MagneticHardSoftIronCalibration(), percents);

            for (int i = 1; i < percents.Count; ++i)
            {
                Assert.True(percents[i] >= percents[i - 1]);
            }

            // Only the final, completing reading may report 100, and the one before must still be
            // below it; this needs at least two readings.
            Assert.True(percents[percents.Count - 2] < 100);
            Assert.Equal(100, percents[percents.Count - 1]);
        }

        [Fact]
        public void FewerMeasurementsCompleteSooner()
        {
            var shorter = new MagneticHardSoftIronCalibration();
            shorter.NumberOfMeasurements = 45;
            var percents = new List<int>();

            int usedShorter = FeedUntilComplete(shorter, percents);
            // Both runs read the same seeded sequence, so their counts differ only through
            // NumberOfMeasurements.
            int usedDefault = FeedUntilComplete(new MagneticHardSoftIronCalibration(), new List<int>());

            Assert.Equal(MagneticHardSoftIronCalibration.Status.Complete, shorter.CalibrationStatus);
            Assert.True(usedShorter < usedDefault);
            Assert.Equal(100, percents[percents.Count - 1]);
        }

        [Fact]
        public void OffsetIsNegatedForFirmwareBeforeNine()
        {
            var calibration = new MagneticHardSoftIronCalibration();
            FeedUntilComplete(calibration, new List<int>());
            double[] parameters = calibration.CalibrationParameters;

            double[] older = calibration.GetCalibrationParameters("8");

            for (int i = 0; i < 12; ++i)
            {
                // Version 8 keeps the nine matrix values and negates only the three offsets.
                Assert.Equal(i < 9 ? parameters[i] : -parameters[i], older[i]);
            }

            Assert.Equal(parameters, calibration.GetCalibrationParameters("9"));
            // Version 9 and an unparseable string both leave the parameters unchanged.
            Assert.Equal(parameters, calibration.GetCalibrationParameters("abc"));
        }
    }
}
