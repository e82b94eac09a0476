namespace TorteDex.Maths.LinearAlgebra
{
    /// <summary>
    /// A 3x3 matrix whose products stay 3x3 matrices.
    /// </summary>
    public class Matrix3x3 : Matrix
    {
        /// <summary>
        /// Private, so instances only wrap the 3x3 identity or products of 3x3 matrices. The base
        /// constructor clones the values.
        /// </summary>
        private Matrix3x3(Matrix matrix)
            : base(matrix)
        {
        }

        /// <summary>
        /// Gets the 3x3 identity matrix.
        /// </summary>
        public static Matrix3x3 Identity
        {
            get
            {
                return new Matrix3x3(CreateIdentity(3));
            }
        }

        /// <summary>
        /// Returns the sum of the diagonal values.
        /// </summary>
        public double ComputeTrace()
        {
            // Reads only the first three diagonal entries.
            return this[0, 0] + this[1, 1] + this[2, 2];
        }

        /// <summary>
        /// Returns the matrix with every value multiplied by a scalar.
        /// </summary>
        public static Matrix3x3 operator *(Matrix3x3 matrix, double scalar)
        {
            // The cast selects the base operator; without it, this call would recurse into itself.
            return new Matrix3x3((Matrix)matrix * scalar);
        }

        /// <summary>
        /// Returns the product of two 3x3 matrices.
        /// </summary>
        public static Matrix3x3 operator *(Matrix3x3 left, Matrix3x3 right)
        {
            // Multiply returns a plain Matrix, and wrapping it keeps the product a Matrix3x3.
            return new Matrix3x3(left.Multiply(right));
        }
    }
}
