using System;
using System.Collections.Generic;
using TorteDex.Maths.LinearAlgebra;

namespace TorteDex.Algorithms
{
    public class MagneticHardSoftIronCalibration
    {
        public enum Status
        {
            Complete = 0,
            Incomplete = 1
        }

        // Constants.
        private const double MinimumGravityMagnitude = 9.6f;
        /// <summary>
        /// Both gravity bounds are float literals widened to double. They hold the nearest floats
        /// to 9.6 and 10.4, not the exact decimals.
        /// </summary>
        private const double MaximumGravityMagnitude = 10.4f;
        private const int DefaultNumberOfMeasurements = 100;
        /// <summary>
        /// Below this version, GetCalibrationParameters negates entries 9..11.
        /// </summary>
        private const int FirstFwVersionWithHsiSignChange = 9;

        /// <summary>
        /// Reading layout: magnetometer in 0..2, accelerometer in 3..5. The binning code indexes
        /// 0..2 directly and relies on this order.
        /// </summary>
        private const int MagXLoc = 0;
        private const int MagYLoc = 1;
        private const int MagZLoc = 2;
        private const int AccelXLoc = 3;
        private const int AccelYLoc = 4;
        private const int AccelZLoc = 5;

        // Variable(s).
        private Queue<double[]> _preBinStorage = new Queue<double[]>();
        /// <summary>
        /// One bin per octant around the current magnetometer midpoint.
        /// </summary>
        private List<double[]>[] _bins = new List<double[]>[8];
        private bool _minMaxBasedOnKeptData;
        private double[] _maxValues = new double[3];
        private double[] _minValues = new double[3];
        private double[] _midPoints = new double[3];
        private int _numOfReadingsKept;

        // The remaining variables are applied to the Kalman Filter.

        // X0 is a 9x1 matrix containing what it is we wish to solve for (C and Z).
        private Matrix _X0 = new Matrix(9, 1);

        // Assumed noise on magnitude measurements.
        private double _sigma_m = 0.5;

        // P0 is a 9x9 matrix containing parameters for the Kalman Filter.
        private Matrix _P0 = Matrix.CreateIdentity(9);

        private Status _status = Status.Incomplete;

        /// <summary>
        /// Stays all zero until the first solution is computed.
        /// </summary>
        private double[] _calParams = new double[12];
        private bool _stillCreatingMinMax = true;
        private int _numOfMeasurements = DefaultNumberOfMeasurements;
        private int _windowSize = 11;

        public MagneticHardSoftIronCalibration()
        {
            for (int i = 0; i < 8; ++i)
            {
                // Capacity is only a starting size. The per-bin limit is checked against the
                // current _windowSize when sorting.
                _bins[i] = new List<double[]>(_windowSize);
            }
        }

        /// <summary>
        /// Routine to add measurements (note that the data array should contain mx, my, mz, ax, ay and az).
        /// </summary>
        public void AddReading(double[] data)
        {
            var accelMagnitude = Math.Sqrt(Math.Pow(data[AccelXLoc], 2) + Math.Pow(data[AccelYLoc], 2) + Math.Pow(data[AccelZLoc], 2));

            // Only readings whose acceleration magnitude is near gravity are used. Rejected
            // readings count toward nothing, including PercentComplete.
            if (accelMagnitude < MinimumGravityMagnitude || accelMagnitude > MaximumGravityMagnitude)
            {
                return;
            }

            // The caller's array is queued and later kept in a bin, so it must not be reused for
            // the next reading.
            _preBinStorage.Enqueue(data);

            if (_stillCreatingMinMax)
            {
                var i = 0;

                if (_preBinStorage.Count == 1)
                {
                    for (i = 0; i < 3; ++i)
                    {
                        _maxValues[i] = data[i];
                        _minValues[i] = data[i];
                    }
                }
                else
                {
                    for (i = 0; i < 3; ++i)
                    {
                        if (data[i] > _maxValues[i])
                        {
                            _maxValues[i] = data[i];
                        }
                        else if (data[i] < _minValues[i])
                        {
                            _minValues[i] = data[i];
                        }
                    }
                }

                // The first window only seeds the extents for the first midpoint. Its readings are
                // discarded rather than binned.
                if (_preBinStorage.Count == _windowSize)
                {
                    _preBinStorage.Clear();
                    _stillCreatingMinMax = false;
                }
            }
            else
            {
                if (_preBinStorage.Count == _windowSize)
                {
                    SortDataIntoBins();
                }

                // Each bin is capped at _windowSize, so this count is reached only when all eight
                // bins are full.
                if (_numOfReadingsKept == 8 * _windowSize)
                {
                    ComputeFinalSolution();
                }
            }
        }


        /// <summary>
        /// Function to compute the final solution.
        /// </summary>
        private void ComputeFinalSolution()
        {
            // Cycle through bins and call KalmanFilterStep().
            for (int i = 0; i < _bins[0].Count; ++i)
            {
                // Readings are fed interleaved, taking sample i of every bin in turn, so
                // consecutive steps span all eight octants. Every bin holds exactly _windowSize
                // readings here, so bin 0's count bounds them all.
                for (int j = 0; j < 8; ++j)
                {
                    KalmanFilterStep(_bins[j][i]);
                }
            }

            // State layout: 0..2 is the vector Z, 3..5 the diagonal of the symmetric C, and 6..8
            // its XY, XZ and YZ entries.
            var scaleX = _X0[3, 0];
            var skewXY = _X0[6, 0];
            var skewXZ = _X0[7, 0];
            var scaleY = _X0[4, 0];
            var skewYZ = _X0[8, 0];
            var scaleZ = _X0[5, 0];

            Matrix C = new Matrix(new double[,]
            {
                { scaleX, skewXY, skewXZ },
                { skewXY, scaleY, skewYZ },
                { skewXZ, skewYZ, scaleZ }
            });

            Matrix identityPlusC = Matrix.CreateIdentity(3) + C;

            Matrix Z = new Matrix(new double[,]
            {
                { _X0[0, 0] },
                { _X0[1, 0] },
                { _X0[2, 0] }
            });

            Matrix identityPlusCInverse = identityPlusC.ComputeInverse();
            Vector hardIronOffset = identityPlusCInverse.Multiply(Z).GetColumnVector(0);
            Matrix finalCArray = -identityPlusC;
            Vector answers = new Vector(new double[]
            {
                finalCArray[0, 0], finalCArray[0, 1], finalCArray[0, 2],
                finalCArray[1, 0], finalCArray[1, 1], finalCArray[1, 2],
                finalCArray[2, 0], finalCArray[2, 1], finalCArray[2, 2],
                -hardIronOffset[0], -hardIronOffset[1], -hardIronOffset[2]

            });

            // The two negations cancel. Parameters 0..8 are I+C row-major and 9..11 are (I+C)⁻¹·Z.
            // With C = 0 and Z = (1, 2, 3), that is the identity followed by 1, 2, 3.
            answers = answers.Negate();

            for (int i = 0; i < 12; ++i)
            {
                _calParams[i] = answers[i];
            }


            _status = Status.Complete;
        }

        public Status CalibrationStatus
        {
            get
            {
                return _status;
            }
        }

        public int PercentComplete
        {
            get
            {
                if (_stillCreatingMinMax)
                {
                    return (_preBinStorage.Count * 100) / (_windowSize * 9);
                }

                // The denominator is nine windows: one warm-up window plus eight bins. With a
                // window of 11, finishing warm-up gives 11 percent and full bins give 100.
                return ((_numOfReadingsKept + _windowSize) * 100) / (_windowSize * 9);
            }
        }

        /// <summary>
        /// Total num of measurements being saved for calibration (must be specified up front)
        /// </summary>
        public int NumberOfMeasurements
        {
            set
            {
                _numOfMeasurements = value;
                // Integer division: the default 100 gives 11, matching the initial window. Set
                // this before the first reading, since the window drives warm-up length, bin caps
                // and completion.
                _windowSize = _numOfMeasurements / 9;
            }
        }

        /// <summary>
        /// Routine to get calibration parameters.
        /// </summary>
        public double[] CalibrationParameters
        {
            get
            {
                return _calParams;
            }
        }

        /// <summary>
        /// Routine that flips the sign for the HSI part of the calibration parameters if it is a firmware version less than 9.
        /// </summary>
        public double[] GetCalibrationParameters(string firmwareVersion)
        {
            int firmwareVersionInt;

            if (!Int32.TryParse(firmwareVersion, out firmwareVersionInt))
            {
                // Non-numeric version strings are treated like newer firmware. This return and the
                // next hand out the stored array itself, so caller changes alter it.
                return CalibrationParameters;
            }

            if (firmwareVersionInt >= FirstFwVersionWithHsiSignChange)
            {
                return CalibrationParameters;
            }

            // Copy so the stored parameters keep the newer sign convention.
            var paramsCopy = (double[])CalibrationParameters.Clone();

            for (int i = 9; i < 12; ++i)
            {
                paramsCopy[i] = -paramsCopy[i];
            }

            return paramsCopy;
        }

        private void SortDataIntoBins()
        {
            int i;

            // Calculate the midpoint between the min and max measurements (rather than keeping the
            // midpoint throughout the calibration).
            for (i = 0; i < 3; ++i)
            {

                // On the first call these midpoints come from the warm-up extents.
                _midPoints[i] = (_maxValues[i] + _minValues[i]) / 2;
            }

            //The first time through, reset the min/max to the first measurement to keep the earlier data from messing it up
            if (!_minMaxBasedOnKeptData)
            {
                // The extents are then restarted from the first pending reading, so from here on
                // they reflect only readings kept in bins.
                var firstReading = _preBinStorage.Peek();
                for (i = 0; i < 3; ++i)
                {
                    _maxValues[i] = firstReading[i];
                    _minValues[i] = firstReading[i];
                }
                _minMaxBasedOnKeptData = true;
            }

            // Cycle through list of measurements and put them in their appropriate bins. Once the entire
            // list is empty, they wait in the bins for the Kalman filter.
            while (_preBinStorage.Count > 0)
            {
                var data = _preBinStorage.Dequeue();
                // The bin index is 4·(x ≤ mid) + 2·(y ≤ mid) + (z ≤ mid). A value equal to its
                // midpoint falls on the lower side.
                int binToUse = 0;

                if (data[0] > _midPoints[0])
                {
                    if (data[1] > _midPoints[1])
                    {
                        if (data[2] > _midPoints[2])
                        {
                            binToUse = 0;
                        }
                        else
                        {
                            binToUse = 1;
                        }
                    }
                    else
                    {
                        if (data[2] > _midPoints[2])
                        {
                            binToUse = 2;
                        }
                        else
                        {
                            binToUse = 3;
                        }
                    }
                }


                else if (data[1] > _midPoints[1])
                {
                    if (data[2] > _midPoints[2])
                    {
                        binToUse = 4;
                    }
                    else
                    {
                        binToUse = 5;
                    }
                }
                else if (data[2] > _midPoints[2])
                {
                    binToUse = 6;
                }
                else
                {
                    binToUse = 7;
                }


                // Readings for a full bin are dropped and do not widen the extents. The whole
                // queue is drained either way.
                if (_bins[binToUse].Count != _windowSize)
                {
                    for (i = 0; i < 3; ++i)
                    {
                        if (data[i] < _minValues[i])
                        {
                            _minValues[i] = data[i];
                        }
                        else
                        {
                            if (data[i] > _maxValues[i])
                            {
                                _maxValues[i] = data[i];
                            }
                        }
                    }

                    _bins[binToUse].Add(data);
                    ++_numOfReadingsKept;
                }
            }

            // Calculate updated midpoints.
            for (i = 0; i < 3; ++i)
            {

                _midPoints[i] = (_maxValues[i] + _minValues[i]) / 2;
            }
        }

        // Function to do the actual Kalman Filter magic.
        private void KalmanFilterStep(double[] data)
        {

            // X is a 3x1 matrix containing the current measurements (Mx, My, Mz).

            Matrix _X = new Matrix(new double[,]
            {
                { data[MagXLoc] },
                { data[MagYLoc] },
                { data[MagZLoc] },
            });

            Matrix XTrans = _X.Transpose();
            Matrix XTimesTwo = XTrans * 2;


            Matrix C = new Matrix(new double[,]
            {
                { _X0[3, 0], _X0[6, 0], _X0[7, 0] },
                { _X0[6, 0], _X0[4, 0], _X0[8, 0] },
                { _X0[7, 0], _X0[8, 0], _X0[5, 0] }
            });

            Matrix cTimesTwoMat = C * 2;
            Matrix cSquaredMat = C * C;
            Matrix sumOfCMats = cTimesTwoMat + cSquaredMat;


            Matrix Z = new Matrix(new double[,]
            {
                { _X0[0, 0] },
                { _X0[1, 0] },
                { _X0[2, 0] }
            });

            // H is a 1x6 matrix containing the squared and mixed products of the current measurements (Mx, My, Mz; MxMy, MxMz, MyMz).
            Matrix H = new Matrix(new double[,]
            {
                { Math.Pow(_X[0, 0], 2), Math.Pow(_X[1, 0], 2), Math.Pow(_X[2, 0], 2), 2 * _X[0, 0] * _X[1, 0], 2 * _X[0, 0] * _X[2, 0], 2 * _X[1, 0] * _X[2, 0] }
            });
            // y0 is a 6x1 matrix containing the elements taken from C^2 + 2C

            Matrix y0 = new Matrix(new double[,]
            {
                { sumOfCMats[0, 0] },
                { sumOfCMats[1, 1] },
                { sumOfCMats[2, 2] },
                { sumOfCMats[0, 1] },
                { sumOfCMats[0, 2] },
                { sumOfCMats[1, 2] }

            });
            // S0 is a 6x6 matrix built from the elements of C

            Matrix S0 = new Matrix(new double[,]
            {
                {2 * (1 + C[0, 0]), 0, 0, 2 * C[0, 1], 2 * C[0, 2], 0 },
                {0, 2 * (1 + C[1, 1]), 0, 2 * C[0, 1], 0, 2 * C[1, 2] },
                {0, 0, 2 * (1 + C[2, 2]), 0, 2 * C[0, 2], 2 * C[1, 2] },
                {C[0, 1], C[0, 1], 0, (2 + C[0, 0] + C[1, 1]), C[1, 2], C[0, 2] },
                {C[0, 2], 0, C[0, 2], C[1, 2], (2 + C[0, 0] + C[2, 2]), C[0, 1] },
                {0, C[1, 2], C[1, 2], C[0, 2], C[0, 1], (2 + C[1, 1] + C[2, 2]) }
            });


            // J is just a matrix of zeros
            Matrix JMat = new Matrix(1, 9);

            Matrix bigI = Matrix.CreateIdentity(3) + C;

            Matrix bottomLeftElements = -Z.Transpose();
            bottomLeftElements *= 2;


            // First three Jacobian entries are the derivative with respect to Z: 2m'(I+C) - 2Z'.
            Matrix topLeftElements = XTimesTwo.Multiply(bigI) + bottomLeftElements;


            // The remaining six Jacobian entries follow the state order of C: diagonal X, Y, Z,
            // then XY, XZ, YZ. H and S0 use the same order.
            var smallG = -H;

            smallG = smallG.Multiply(S0);

            Matrix xzTerms = new Matrix(new double[,]
            {
                { _X[0, 0] * Z[0, 0], _X[1, 0] * Z[1, 0], _X[2, 0] * Z[2, 0], _X[0, 0] * Z[1, 0] + _X[1, 0] * Z[0, 0], _X[0, 0] * Z[2, 0] + _X[2, 0] * Z[0, 0], _X[1, 0] * Z[2, 0] + _X[2, 0] * Z[1, 0] }
            });
            smallG += xzTerms * 2;

            var oldJ = JMat.ToArray();

            oldJ[0, 0] = topLeftElements[0, 0];
            oldJ[0, 1] = topLeftElements[0, 1];
            oldJ[0, 2] = topLeftElements[0, 2];
            oldJ[0, 3] = smallG[0, 0];
            oldJ[0, 4] = smallG[0, 1];
            oldJ[0, 5] = smallG[0, 2];
            oldJ[0, 6] = smallG[0, 3];
            oldJ[0, 7] = smallG[0, 4];
            oldJ[0, 8] = smallG[0, 5];

            JMat = new Matrix(oldJ);

            // Calculate delta_y.
            Matrix yAppostv = (Matrix3x3.Identity + C) * _X;
            Matrix zNegative = -Z;
            yAppostv += zNegative;

            Matrix yAppostvTranspose = yAppostv.Transpose();
            Matrix3x3 rSigmaI = Matrix3x3.Identity * Math.Pow(_sigma_m, 2);
            Matrix3x3 rSigmaSquared = rSigmaI * rSigmaI;
            Matrix sigma_Y = yAppostvTranspose * rSigmaI * yAppostv; //sigma_Y is the covariance of the vector y

            // Scalar measurement variance 4σ²|y|² + 2·trace(σ⁴I). With σ = 0.5 this is |y|² +
            // 0.375, so readings far from the fitted sphere get less weight.
            double covariance_X_Y = 4 * sigma_Y[0, 0] + 2 * (rSigmaSquared.ComputeTrace());

            // P0 is a 9x9 matrix containing parameters for the Kalman Filter.
            Matrix JTranspose = JMat.Transpose();
            Matrix tempX = _P0.Multiply(JTranspose);
            Matrix JPJTranspose = JMat.Multiply(tempX);
            double[,] Q = JPJTranspose.ToArray();

            // J is 1x9, so Q is 1x1. Its inverse is just 1/Q, and PH below is the Kalman gain
            // P·J'/Q.
            Q[0, 0] = JPJTranspose[0, 0] + covariance_X_Y;
            Matrix Q_inverse = new Matrix(Q);
            Q_inverse = Q_inverse.ComputeInverse();


            Matrix PH = tempX * Q_inverse[0, 0];
            Matrix I9x9 = Matrix.CreateIdentity(9);
            Matrix JPJ = PH * JMat;
            JPJ = JPJ.Negate();

            // Covariance update P = (I - K·J)·P. It is built from the old P, which is why _P0 is
            // replaced only at the end.
            Matrix updatedP0 = I9x9 + JPJ;
            updatedP0 = updatedP0.Multiply(_P0);


            Matrix CMat2 = C * C + cTimesTwoMat;

            Matrix mat1 = (Matrix3x3.Identity + C) * Z;
            Matrix hresultMatrix = Z.Transpose() * Z;
            Matrix zResultMatrix = -XTrans;

            zResultMatrix = zResultMatrix.Multiply(CMat2).Multiply(_X);


            Matrix crossTermMatrix = XTimesTwo.Multiply(mat1);
            hresultMatrix = -hresultMatrix;

            // Initial steps: get estimate for _y = B(m) based on measurement.

            zResultMatrix += crossTermMatrix;
            // Predicted observation -m'(C²+2C)m + 2m'(I+C)Z - Z'Z. This is |m|² - 1.788²
            // rearranged from |(I+C)m - Z|² = 1.788², so the innovation below is the residual of
            // that constraint.
            Matrix y_apostv = zResultMatrix + hresultMatrix;

            // in order to achieve conformability with D0^2
            Matrix XTimesXTrans = XTrans * _X;
            double[,] XTimesXTransArray = XTimesXTrans.ToArray();

            // The observation is the squared raw magnitude minus 1.788 squared. It is zero only
            // when the raw reading already has the fixed magnitude 1.788 that the corrected field
            // is fitted to.
            XTimesXTransArray[0, 0] = XTimesXTrans[0, 0] - Math.Pow(1.788, 2);

            XTimesXTrans = new Matrix(XTimesXTransArray);

            // D0^2 scalar measure comparing the expected field vs. the actual field vs. the grav. vector.
            double d0_Squared = XTimesXTrans[0, 0];

            // _X0 update (_X0 is the state vector)
            double innovation = d0_Squared - y_apostv[0, 0];

            Matrix dXMat = PH * innovation;
            _X0 += dXMat;

            _P0 = new Matrix(updatedP0);

        }
    }
}
