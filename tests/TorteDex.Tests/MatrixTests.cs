/*
 * Checks ComputeInverse by multiplying a matrix by its inverse and comparing the result with the
 * identity, then checks Transpose and Multiply on a 1x3 row.
 */
using TorteDex.Maths.LinearAlgebra;
using Xunit;

namespace TorteDex.Tests
{
    public class MatrixTests
    {
        [Fact]
        public void InverseTransposeAndMultiplyGiveKnownValues()
        {
            // A zero first pivot needs a row swap.
            var matrix = new Matrix(new double[,] { { 0, 2, 1 }, { 1, 1, 0 }, { 3, 0, 1 } });

            // Column 0 holds 0, 1, 3, so partial pivoting swaps row 2 up before dividing.
            Matrix product = matrix * matrix.ComputeInverse();

            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 3; ++j)
                {
                    Assert.Equal(i == j ? 1 : 0, product[i, j], 12);
                }
            }

            var row = new Matrix(new double[,] { { 1, 2, 3 } });
            Assert.Equal(new double[,] { { 1 }, { 2 }, { 3 } }, row.Transpose().ToArray());
            // A 1x3 row times its 3x1 transpose is 1x1: 1·1 + 2·2 + 3·3 = 14.
            Assert.Equal(new double[,] { { 14 } }, row.Multiply(row.Transpose()).ToArray());
        }
    }
}
