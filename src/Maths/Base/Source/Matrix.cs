using System;

namespace TorteDex.Maths.LinearAlgebra
{
    /// <summary>
    /// A dense matrix of doubles. Every operation returns a new matrix and leaves its operands unchanged.
    /// </summary>
    public class Matrix
    {
        /// <summary>
        /// Constructors and ToArray clone this array, so no caller ever holds a reference to it.
        /// </summary>
        private readonly double[,] _values;

        /// <summary>
        /// Creates a matrix of the given size, filled with zeros.
        /// </summary>
        public Matrix(int rows, int columns)
        {
            _values = new double[rows, columns];
        }

        /// <summary>
        /// Creates a matrix holding a copy of the given values.
        /// </summary>
        public Matrix(double[,] values)
        {
            // Clone copies every double, so later changes to the caller's array do not reach this
            // matrix.
            _values = (double[,])values.Clone();
        }

        /// <summary>
        /// Creates a copy of another matrix.
        /// </summary>
        public Matrix(Matrix other)
            : this(other._values)
        {
        }

        /// <summary>
        /// Creates the identity matrix of the given size.
        /// </summary>
        public static Matrix CreateIdentity(int size)
        {
            var identity = new Matrix(size, size);

            for (int i = 0; i < size; ++i)
            {
                identity._values[i, i] = 1;
            }

            return identity;
        }

        /// <summary>
        /// Gets the value at the given row and column.
        /// </summary>
        public double this[int row, int column]
        {
            get
            {
                return _values[row, column];
            }
        }

        private int Rows
        {
            get
            {
                return _values.GetLength(0);
            }
        }

        private int Columns
        {
            get
            {
                return _values.GetLength(1);
            }
        }

        /// <summary>
        /// Returns a copy of the values.
        /// </summary>
        public double[,] ToArray()
        {
            return (double[,])_values.Clone();
        }

        /// <summary>
        /// Returns the transpose of this matrix.
        /// </summary>
        public Matrix Transpose()
        {
            // Rows x Columns becomes Columns x Rows; for example, a 1x3 row becomes a 3x1 column.
            var result = new Matrix(Columns, Rows);

            for (int i = 0; i < Rows; ++i)
            {
                for (int j = 0; j < Columns; ++j)
                {
                    result._values[j, i] = _values[i, j];
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the product of this matrix and another.
        /// </summary>
        public Matrix Multiply(Matrix other)
        {
            // Requires Columns to equal other.Rows; if other has fewer rows, the k loop throws
            // IndexOutOfRangeException.
            var result = new Matrix(Rows, other.Columns);

            for (int i = 0; i < Rows; ++i)
            {
                for (int j = 0; j < other.Columns; ++j)
                {
                    double sum = 0;

                    for (int k = 0; k < Columns; ++k)
                    {
                        sum += _values[i, k] * other._values[k, j];
                    }

                    result._values[i, j] = sum;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns this matrix with every value negated.
        /// </summary>
        public Matrix Negate()
        {
            // The scalar operator returns a new Matrix, so this matrix is unchanged.
            return this * -1;
        }

        /// <summary>
        /// Returns the inverse of this square matrix, by Gauss-Jordan elimination with partial pivoting.
        /// </summary>
        public Matrix ComputeInverse()
        {
            int size = Rows;
            // Elimination runs on a copy, so this matrix is unchanged. Every row operation is
            // repeated on the identity, which ends as the inverse.
            double[,] work = ToArray();
            Matrix inverse = CreateIdentity(size);
            double[,] result = inverse._values;

            for (int column = 0; column < size; ++column)
            {
                // Bring the row with the largest pivot up.
                int pivotRow = column;

                // Taking the largest absolute value keeps rounding error small. It also replaces a
                // zero pivot whenever a lower row has a nonzero entry, as in { 0, 2, 1 }.
                for (int i = column + 1; i < size; ++i)
                {
                    if (Math.Abs(work[i, column]) > Math.Abs(work[pivotRow, column]))
                    {
                        pivotRow = i;
                    }
                }

                // Both arrays must swap together, or the inverse's rows fall out of step with the
                // elimination.
                SwapRows(work, column, pivotRow);
                SwapRows(result, column, pivotRow);

                // For a singular matrix this pivot can be zero. Dividing by it gives infinity or
                // NaN rather than an exception.
                double pivot = work[column, column];

                for (int j = 0; j < size; ++j)
                {
                    work[column, j] /= pivot;
                    result[column, j] /= pivot;
                }

                // Clear the column in every other row.
                for (int i = 0; i < size; ++i)
                {
                    // Read before the row update, because the j loop sets work[i, column] to zero
                    // partway through.
                    double factor = work[i, column];

                    if (i == column)
                    {
                        continue;
                    }

                    for (int j = 0; j < size; ++j)
                    {
                        // Rows above the pivot are cleared too, so the left side ends as the
                        // identity and no back substitution is needed.
                        work[i, j] -= factor * work[column, j];
                        result[i, j] -= factor * result[column, j];
                    }
                }
            }

            // result is inverse's own array, so the row operations above filled this matrix.
            return inverse;
        }

        /// <summary>
        /// Returns the given column as a vector.
        /// </summary>
        public Vector GetColumnVector(int column)
        {
            var values = new double[Rows];

            for (int i = 0; i < Rows; ++i)
            {
                values[i] = _values[i, column];
            }

            return new Vector(values);
        }

        /// <summary>
        /// Swapping a row with itself leaves it unchanged, which happens when the pivot is already
        /// in place.
        /// </summary>
        private static void SwapRows(double[,] values, int first, int second)
        {
            for (int j = 0; j < values.GetLength(1); ++j)
            {
                double temp = values[first, j];
                values[first, j] = values[second, j];
                values[second, j] = temp;
            }
        }

        /// <summary>
        /// Returns the sum of two matrices of the same size.
        /// </summary>
        public static Matrix operator +(Matrix left, Matrix right)
        {
            // Requires equal sizes. The copy keeps left unchanged.
            var result = new Matrix(left);

            for (int i = 0; i < left.Rows; ++i)
            {
                for (int j = 0; j < left.Columns; ++j)
                {
                    result._values[i, j] += right._values[i, j];
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the product of two matrices.
        /// </summary>
        public static Matrix operator *(Matrix left, Matrix right)
        {
            return left.Multiply(right);
        }

        /// <summary>
        /// Returns the matrix with every value multiplied by a scalar.
        /// </summary>
        public static Matrix operator *(Matrix matrix, double scalar)
        {
            // The copy keeps the operand unchanged.
            var result = new Matrix(matrix);

            for (int i = 0; i < matrix.Rows; ++i)
            {
                for (int j = 0; j < matrix.Columns; ++j)
                {
                    result._values[i, j] *= scalar;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the matrix with every value negated.
        /// </summary>
        public static Matrix operator -(Matrix matrix)
        {
            return matrix.Negate();
        }
    }
}
