/*
 * Maintains a coarse grid of glow values that brightens where characters gather and fades where
 * they leave. Each frame BeginUpdate clears the scratch grid, AddChar drops each character into a
 * cell, EndUpdate blurs those counts into the persistent grid, and Draw paints that grid as
 * colored blocks.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PsiKeepers
{
    public class Background
    {
        const float BlockSize = 45.0f;

        int m_w;
        int m_h;
        /// <summary>
        /// m_field persists across frames; m_field_new holds only this frame's counts; both are
        /// indexed [row, column].
        /// </summary>
        float[,] m_field;
        float[,] m_field_new;

        public Background(PointF size)
        {
            // The extra cell covers the partial block at the edge: an 800-pixel width gives 800 /
            // 45 = 17.7, truncated to 17, plus 1 = 18 columns.
            m_w = (int)(size.X / BlockSize) + 1;
            m_h = (int)(size.Y / BlockSize) + 1;
            m_field = new float[m_h, m_w];
            m_field_new = new float[m_h, m_w];
        }

        public void BeginUpdate()
        {
            for (int y = 0; y < m_h; ++y)
            {
                for (int x = 0; x < m_w; ++x)
                {
                    m_field_new[y, x] = 0.0f;
                }
            }
        }

        public void AddChar(PointF pt)
        {
            // The cast truncates toward zero, so points just left of or above the screen still
            // land in cell 0.
            int x = (int)((pt.X + 0.5f) / BlockSize);
            int y = (int)((pt.Y + 0.5f) / BlockSize);
            if (x < 0 || x >= m_w || y < 0 || y >= m_h)
                return;
            m_field_new[y, x] += 0.2f;
        }

        public void EndUpdate()
        {
            for (int y = 0; y < m_h; ++y)
            {
                for (int x = 0; x < m_w; ++x)
                {
                    float val = 0.0f;
                    for (int iy = -1; iy <= 1; ++iy)
                    {
                        for (int ix = -1; ix <= 1; ++ix)
                        {
                            // The weights are 1.0 for the cell itself, 0.7 for its four edge
                            // neighbours and 0.4 for its corners; a lone character's 0.2 gives 0.2
                            // here and 0.14 beside it.
                            float mul = 1.0f - (Math.Abs(ix) + Math.Abs(iy)) * 0.3f;
                            val += GetNew(x + ix, y + iy) * mul;
                        }
                    }
                    // Moving only 5% toward the blurred value each frame makes the glow build and
                    // fade gradually.
                    m_field[y, x] = MathUtil.Lerp(m_field[y, x], val, 0.05f);
                }
            }
        }

        public void Draw(Graphics g)
        {
            SmoothingMode old_mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;

            for (int y = 0; y < m_h; ++y)
            {
                for (int x = 0; x < m_w; ++x)
                {
                    float val = m_field[y, x];
                    // Red saturates at a value of 1.275, before green, so dense cells drift toward
                    // yellow.
                    int r = MathUtil.Clamp((int)(val * 200), 0, 255);
                    int gg = MathUtil.Clamp((int)(val * 230), 0, 255);
                    int b = MathUtil.Clamp((int)(val * 120), 0, 255);
                    Brush brush = new SolidBrush(Color.FromArgb(r, gg, b));
                    g.FillRectangle(brush, x * BlockSize, y * BlockSize, BlockSize, BlockSize);
                    brush.Dispose();
                }
            }

            g.SmoothingMode = old_mode;
        }

        float GetNew(int cx, int cy)
        {
            if (cx < 0 || cx >= m_w || cy < 0 || cy >= m_h)
                return 0.0f;
            return m_field_new[cy, cx];
        }
    }
}
