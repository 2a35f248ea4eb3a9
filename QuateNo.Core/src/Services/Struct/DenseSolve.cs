/*
 * Solves a square linear system by Gaussian elimination with partial pivoting on copies of the
 * inputs, followed by back substitution.
 */
namespace QuateNo.Core.Services.Struct;

/// <summary>稠密线性方程组 A·x = b 求解（列主元高斯消去）。</summary>
public static class DenseSolve
{
    /// <summary>A、b 不被修改；矩阵奇异时抛 InvalidOperationException。</summary>
    public static double[] Gauss(double[,] a, double[] b)
    {
        // The size comes from b, so a must be at least n by n.
        int n = b.Length;
        var m = (double[,])a.Clone();
        var x = (double[])b.Clone();
        for (int col = 0; col < n; col++)
        {
            int piv = col;
            for (int r = col + 1; r < n; r++)
                if (Math.Abs(m[r, col]) > Math.Abs(m[piv, col])) piv = r;
            // The threshold is absolute, not relative to the matrix's scale.
            if (Math.Abs(m[piv, col]) < 1e-12)
                throw new InvalidOperationException("刚度矩阵奇异，结构可能不稳定。");
            if (piv != col)
            {
                // The right-hand side is swapped along with the row, so each equation stays paired
                // with its value.
                for (int c = 0; c < n; c++) (m[col, c], m[piv, c]) = (m[piv, c], m[col, c]);
                (x[col], x[piv]) = (x[piv], x[col]);
            }
            for (int r = col + 1; r < n; r++)
            {
                double factor = m[r, col] / m[col, col];
                if (factor == 0) continue;
                for (int c = col; c < n; c++) m[r, c] -= factor * m[col, c];
                x[r] -= factor * x[col];
            }
        }
        // Back substitution runs on the upper triangle left by elimination, from the last row up.
        for (int r = n - 1; r >= 0; r--)
        {
            double sum = x[r];
            for (int c = r + 1; c < n; c++) sum -= m[r, c] * x[c];
            x[r] = sum / m[r, r];
        }
        return x;
    }
}
