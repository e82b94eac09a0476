namespace TorteDex.Maths.LinearAlgebra
{
    /// <summary>
    /// A vector of doubles.
    /// </summary>
    public class Vector
    {
        private readonly double[] _values;

        /// <summary>
        /// Creates a vector holding a copy of the given values.
        /// </summary>
        public Vector(double[] values)
        {
            // Cloning keeps later changes to the caller's array out of this vector.
            _values = (double[])values.Clone();
        }

        /// <summary>
        /// Gets the value at the given index.
        /// </summary>
        public double this[int index]
        {
            get
            {
                return _values[index];
            }
        }

        /// <summary>
        /// Returns this vector with every value negated.
        /// </summary>
        public Vector Negate()
        {
            // Fills a new array, so this vector is unchanged. The constructor then copies it once
            // more.
            var values = new double[_values.Length];

            for (int i = 0; i < _values.Length; ++i)
            {
                values[i] = -_values[i];
            }

            return new Vector(values);
        }
    }
}
