/*
 * Runs the game in two modes, menu and play, which share one character list that holds the player
 * alongside the enemies. Update runs once per frame with the elapsed time and the input. It
 * switches modes, spawns enemies at the screen edges with a shrinking interval, and handles PSI
 * possession when the left button changes state. It also updates characters, scores their deaths
 * and ages the particles and circles. Draw renders all of this plus the HUD and the fading menu
 * text. The best score is read from the current user's registry at construction and written back
 * whenever the game returns to the menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Media;
using Microsoft.Win32;

namespace PsiKeepers
{
    public class Game
    {
        /// <summary>
        /// This must be set before Game is constructed, because the background grid and the spawn
        /// positions are sized from it.
        /// </summary>
        public static PointF ScreenSize = PointF.Empty; // set by form
        float PsiRadius { get { return 30.0f; } }

        enum Mode
        {
            Menu,
            Game,
        };

        Mode m_mode = Mode.Game;

        Character m_player;
        List<Character> m_chars = new List<Character>();

        // purely visual effects, they don't affect game state
        class VisualCircle
        {
            public int color;
            public float alpha;
            public PointF pos;
            public float radius;    // current shown radius
            public float radius_dest;   // target radius

            public VisualCircle(PointF _pos, float rad, int r, int g, int b, int a)
            {
                // This packs RGB as 0xRRGGBB; alpha is applied at draw time so it can fade as the
                // radius grows.
                color = (r << 16) | (g << 8) | b;   // doesn't include alpha
                alpha = a / 255.0f;
                pos = _pos;
                radius = 0.0f;
                radius_dest = rad;
            }
        };
        List<VisualCircle> m_visual_circles = new List<VisualCircle>();

        int m_score = 0;
        int m_score_best = 0;
        bool m_psi_active = false;                      // true if "PSI" is currently running

        float m_psi_blink_timer = 0.0f;                 // timer for mouse hover blink
        float m_spawn_timer = 0.0f;                     // new bad guy spawn timer
        float m_spawn_time = 0.0f;                      // spawn timeout when it is reset
        float m_psi_gfx_angle = 0.0f;
        float m_score_alpha = 0.0f;
        float m_menu_alpha = 0.0f;

        struct Particle
        {
            public int color;
            public PointF pos;
            public PointF vel;
        };
        List<Particle> m_particles = new List<Particle>();

        Background m_background;

        Random m_rand = new Random();
        Sounds m_sounds;

        Font m_font_score;
        Font m_font_best;
        Font m_font_title;
        Font m_font_menu;

        bool m_menu_left_down = false;
        float m_menu_time_in_menu = 0.0f;

        bool GameActive
        {
            get
            {
                // 'game object exists, alive, and in game mode (as opposed to menu)'
                return (!m_player.IsDead && m_mode == Mode.Game);
            }
        }

        public Game()
        {
            // attempt to load saved hiscore
            try
            {
                // If the key or value is missing, the resulting exception is swallowed and the
                // best score stays at 0.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\PsiKeepers");
                string content = (string)key.GetValue("Hiscore");
                key.Close();
                m_score_best = Int32.Parse(content);
            }
            catch
            {
                // ignored.. can't be bothered setting up a default key, seems to be wasteful. seems more natural to just attempt to load it first
            }

            m_sounds = new Sounds();

            // The game is broken if it cannot use this font, and I cannot find any better font to target multiple platforms. This seems to depend on the machine being set up with either the MS office fonts or the monotype fonts, which are quite normal, but not guaranteed...
            string font_str = "Comic Sans MS";
            m_font_score = new Font(font_str, 20.0f);
            m_font_best = new Font(font_str, 10.0f);
            m_font_title = new Font(font_str, 50.0f);
            m_font_menu = new Font(font_str, 15.0f);

            m_background = new Background(Game.ScreenSize);
            // A placeholder player marked dead keeps GameActive false and hides the PSI cursor
            // until StartNew creates the real one.
            m_player = new Character(CharacterType.Player, PointF.Empty);
            m_player.IsDead = true;
            MoveToMenu();
            // This starts above the one-second dead time, so the very first release on launch can
            // start a game.
            m_menu_time_in_menu = 100.0f;
        }

        public void Update(float delta_t, Controls controls)
        {
            // This is checked before the menu update, so the score is saved and the menu timer
            // starts on the same frame the player dies.
            if (m_player.IsDead && m_mode != Mode.Menu)
            {
                MoveToMenu();
            }

            if (m_mode == Mode.Menu)
            {
                UpdateMenu(delta_t, controls);
            }

            // spawn new enemies
            if (GameActive)
            {
                m_spawn_timer += delta_t;
                // A loop lets a long frame spawn several enemies. Each spawn cuts the interval by
                // 1%, down to 0.05 s, so 0.8 s becomes about 0.29 s after 100 spawns.
                while (m_spawn_timer >= m_spawn_time)
                {
                    m_spawn_timer -= m_spawn_time;
                    m_spawn_time = Math.Max(m_spawn_time * 0.99f, 0.05f);       // speed up stuff

                    // new enemy
                    PointF pos;
                    PointF player_pos = m_player.Pos;
                    // The position is rerolled until it is at least 50 pixels from the player, so
                    // an enemy never appears on top of it.
                    do
                    {
                        pos = PointF.Empty;
                        // Half the time the enemy appears on the top or bottom edge at a random x;
                        // otherwise it appears on the left or right edge at a random y.
                        if (m_rand.Next(2) == 0)
                        {
                            pos.X = (float)(m_rand.NextDouble()) * Game.ScreenSize.X;
                            pos.Y = m_rand.Next(2) * Game.ScreenSize.Y;
                        }
                        else
                        {
                            pos.X = m_rand.Next(2) * Game.ScreenSize.X;
                            pos.Y = (float)(m_rand.NextDouble()) * Game.ScreenSize.Y;
                        }
                    }
                    while (PointFHelper.DistanceTo(pos, player_pos) < 50.0f);

                    m_chars.Add(new Character(CharacterType.Enemy, pos));
                }
            }

            // update "psi" mode
            bool psi_active = (GameActive && controls.mouse_left);

            // Only transitions act: an enemy is chosen once when the button goes down during play,
            // and released once when the button goes up or play ends.
            if (m_psi_active != psi_active)
            {
                m_psi_active = psi_active;
                if (m_psi_active)
                {
                    // on PSI activate, find an enemy to take control of
                    Character enemy_to_possess = null;
                    float enemy_to_possess_dist = 0.0f;
                    float psi_r = PsiRadius;

                    // This picks the nearest free enemy whose centre lies within the PSI radius of
                    // the pointer, so at most one enemy is taken per press.
                    foreach (Character c in m_chars)
                    {
                        if (c.Type == CharacterType.Enemy)
                        {
                            float dist = PointFHelper.DistanceTo(c.Pos, controls.mouse_pos);
                            if (dist > psi_r)
                                continue;
                            if (enemy_to_possess == null || dist < enemy_to_possess_dist)
                            {
                                enemy_to_possess = c;
                                enemy_to_possess_dist = dist;
                            }
                        }
                    }

                    if (enemy_to_possess != null)
                    {
                        enemy_to_possess.Type = CharacterType.EnemyPosessed;
                        // Zeroing the timer makes the control blink fire during this same frame.
                        m_psi_blink_timer = 0.0f;
                    }
                    else
                    {
                        // nobody close enough
                        m_visual_circles.Add(new VisualCircle(controls.mouse_pos, PsiRadius, 255, 100, 100, 220));
                        m_sounds.sound_misclick.Play();
                    }
                }
                else
                {
                    // on PSI deactivate, let go of controls
                    foreach (Character c in m_chars)
                    {
                        // Every possessed enemy is released here, not only the one taken by the
                        // last press.
                        if (c.Type == CharacterType.EnemyPosessed)
                        {
                            c.Type = CharacterType.Enemy;
                        }
                    }
                }
            }

            m_psi_blink_timer -= delta_t;

            bool psi_possessed_blink = false;
            // This fires every 0.2 s, and the flag applies to every possessed character in the
            // loop below.
            if (m_psi_blink_timer <= 0.0f)
            {
                m_psi_blink_timer = 0.2f;
                psi_possessed_blink = true;
            }

            // The grid must be cleared before the loop feeds it positions and finished after the
            // loop ends.
            m_background.BeginUpdate();

            // update characters
            for (int i = 0; i < m_chars.Count; )
            {
                // The index advances only when the character survives, because RemoveAt shifts the
                // next character into slot i.
                Character c = m_chars[i];
                c.Update(delta_t, controls, m_chars);

                m_background.AddChar(c.Pos);

                if (psi_possessed_blink && c.Type == CharacterType.EnemyPosessed)
                {
                    m_visual_circles.Add(new VisualCircle(c.Pos, 20.0f, 105, 230, 255, 150));
                    m_sounds.sound_under_control.Play();
                }

                // Score counts only while play is active, so enemies cleared after the player's
                // death add nothing; the player's own death matches no case.
                if (c.IsDead)
                {
                    // BOOM
                    if (GameActive)
                    {
                        // increase score
                        switch(c.Type)
                        {
                            case CharacterType.Enemy:
                            case CharacterType.EnemyPosessed:
                                m_score += 1;
                                break;
                        }

                        if (m_score > m_score_best)
                        {
                            m_score_best = m_score;   // the game doesn't have a 'new hiscore' thing because it has a permanent number readout anyway
                        }
                    }

                    // particle effect
                    for (int part_a = m_rand.Next(50, 80); part_a-- > 0; )
                    {
                        // Each death bursts into 50 to 79 orange particles with random directions,
                        // speeds from 2 to 60 and starting alpha from 100 to 224.
                        Particle particle = new Particle();
                        int rcol = m_rand.Next(230, 255);
                        int gcol = m_rand.Next(180, 205);
                        int bcol = m_rand.Next(100, 115);
                        int acol = m_rand.Next(100, 225);
                        float angle = (float)(m_rand.NextDouble() * Math.PI * 2.0);
                        PointF dir = PointFHelper.AngleToDir(angle);
                        // Alpha is packed into the top byte so it can be decayed in place each
                        // frame.
                        particle.color = (acol << 24) | (rcol << 16) | (gcol << 8) | bcol;
                        particle.pos = c.Pos;
                        particle.vel = PointFHelper.Mul(dir, MathUtil.Lerp(2.0f, 60.0f, (float)m_rand.NextDouble()));
                        m_particles.Add(particle);
                    }

                    switch(m_rand.Next(4))
                    {
                        case 0:
                            m_sounds.sound_expl1.Play();
                            break;
                        case 1:
                            m_sounds.sound_expl2.Play();
                            break;
                        case 2:
                            m_sounds.sound_expl3.Play();
                            break;
                        case 3:
                            m_sounds.sound_expl4.Play();
                            break;
                    }
                    m_chars.RemoveAt(i);
                }
                else
                {
                    ++i;
                }
            }
            m_background.EndUpdate();

            // After the player dies, with a 50% chance each frame, the first remaining character
            // is flagged dead, so leftover enemies explode one by one.
            if (!GameActive && m_chars.Count > 0)
            {
                if (m_rand.NextDouble() <= 0.5)
                    m_chars[0].IsDead = true;
            }

            for(int i = 0; i < m_visual_circles.Count; )
            {
                VisualCircle c = m_visual_circles[i];
                c.radius = MathUtil.Lerp(c.radius, c.radius_dest, 0.3f);

                // Circles start at radius 0 and close 30% of the remaining gap each frame, so they
                // pass 99% of the target after 13 frames and are removed.
                if (c.radius / c.radius_dest > 0.99f)
                {
                    m_visual_circles.RemoveAt(i);
                }
                else
                {
                    ++i;
                }
            }

            for(int i = 0; i < m_particles.Count; )
            {
                // Particle is a struct, so the changed copy has to be written back into the list.
                Particle p = m_particles[i];
                p.vel = PointFHelper.Mul(p.vel, 0.99f);
                p.pos = PointFHelper.AddMul(p.pos, p.vel, delta_t);
                int alpha = (p.color >> 24) & 255;
                // Alpha loses 10% per frame with truncation, so a particle starting at 100 drops
                // below 5 after 24 updates.
                alpha = (int)(alpha * 0.9f);
                p.color = (p.color & 0x00FFFFFF) | (alpha << 24);
                if (alpha < 5)
                {
                    m_particles.RemoveAt(i);
                }
                else
                {
                    m_particles[i] = p;
                    ++i;
                }
            }

            // This spins the PSI cursor arcs at 200 degrees per second.
            m_psi_gfx_angle = MathUtil.WrapRange(m_psi_gfx_angle + (delta_t * 200.0f), 0.0f, 360.0f);

            if (m_mode == Mode.Game)
            {
                m_score_alpha = MathUtil.Lerp(m_score_alpha, 1.0f, 0.1f);
                m_menu_alpha = MathUtil.Lerp(m_menu_alpha, 0.0f, 0.1f);
            }
            else
            {
                // In the menu the score dims toward 30% opacity and the menu text fades in, both
                // more slowly than in play.
                m_score_alpha = MathUtil.Lerp(m_score_alpha, 0.3f, 0.05f);
                m_menu_alpha = MathUtil.Lerp(m_menu_alpha, 1.0f, 0.05f);
            }
        }

        public void Draw(Graphics g, Controls controls)
        {
            m_background.Draw(g);

            // Drawing runs from the end of the list, so the player, added first by StartNew, is
            // painted over the enemies.
            for (int i = m_chars.Count - 1; i >= 0; --i)
            {
                m_chars[i].Draw(g);
            }

            if (!m_player.IsDead && !m_psi_active)
            {
                Pen pen = new Pen(Color.FromArgb(60, 140, 195, 220), 3);
                float psi_r = PsiRadius;
                RectangleF rect = new RectangleF(
                    controls.mouse_pos.X - psi_r,
                    controls.mouse_pos.Y - psi_r,
                    psi_r * 2.0f,
                    psi_r * 2.0f);
                int psi_slices = 32;
                for (int slice_i = 0; slice_i < psi_slices; ++slice_i)
                {
                    // 32 arcs of 30 degrees, each offset by 3 degrees, merge into one 123-degree
                    // band, and the +180 set adds the opposite band.
                    float angle = m_psi_gfx_angle + slice_i * 3.0f;
                    g.DrawArc(pen, rect, angle, 30.0f);
                    g.DrawArc(pen, rect, angle + 180.0f, 30.0f);
                }
                pen.Dispose();
            }

            SolidBrush brush = new SolidBrush(Color.White);
            foreach (Particle p in m_particles)
            {
                brush.Color = Color.FromArgb(p.color);
                g.FillRectangle(brush, p.pos.X - 1, p.pos.Y - 1, 3.0f, 3.0f);
            }
            brush.Dispose();

            foreach (VisualCircle c in m_visual_circles)
            {
                float r = c.radius;
                float proximity = c.radius / c.radius_dest;
                // Opacity falls off with the cube of the growth fraction, so at half radius it is
                // 87.5% of the circle's base alpha.
                float alpha = 1.0f - (float)Math.Pow(proximity, 3.0);
                int a = (int)(alpha * c.alpha * 255.0f);
                Pen pen = new Pen(Color.FromArgb(c.color | (a << 24)), 2);
                g.DrawEllipse(pen,
                    c.pos.X - r, c.pos.Y - r,
                    r * 2.0f, r * 2.0f);
                pen.Dispose();
            }

            SolidBrush hud_brush = new SolidBrush(Color.FromArgb((int)(m_score_alpha * 255.0f), 90, 255, 170));

            // hud
            g.DrawString("Score: " + m_score, m_font_score, hud_brush, 10.0f, 10.0f);
            g.DrawString("Best: " + m_score_best, m_font_best, hud_brush, 15.0f, 10.0f + m_font_score.Height);
            hud_brush.Dispose();

            // menu
            if (m_menu_alpha > 0.02f)
            {
                // Both brushes use m_menu_alpha, so all the menu text fades together.
                SolidBrush brush1 = new SolidBrush(Color.FromArgb((int)(m_menu_alpha * 255.0f), 90, 255, 70));
                SolidBrush brush2 = new SolidBrush(Color.FromArgb((int)(m_menu_alpha * 255.0f), 140, 225, 100));

                WriteCentered(g, "Psi Keepers", brush1, 20, m_font_title);
                int y = 160;
                int ystep = m_font_menu.Height;
                WriteCentered(g, "Use WASD or arrow keys to move.", brush2, y, m_font_menu); y += ystep;
                WriteCentered(g, "Avoid the suicide bombers and try not to die.", brush2, y, m_font_menu); y += ystep;

                y += ystep / 2;
                WriteCentered(g, "Holding the left mouse button down allows you to", brush2, y, m_font_menu); y += ystep;
                WriteCentered(g, "control the suicide bomber closest to the PSI circle.", brush2, y, m_font_menu); y += ystep;

                y += ystep / 2;
                WriteCentered(g, "Bombers under control follow the mouse pointer;", brush2, y, m_font_menu); y += ystep;
                WriteCentered(g, "run the bombers into each other.", brush2, y, m_font_menu); y += ystep;

                // The start prompt is anchored two lines above the bottom edge instead of
                // following the lines above it.
                y = (int)(Game.ScreenSize.Y) - ystep * 2;
                WriteCentered(g, "Press left mouse button to start", brush2, y, m_font_menu); y += ystep;
                brush1.Dispose();
                brush2.Dispose();
            }
        }

        void WriteCentered(Graphics g, String txt, Brush brush, float y, Font font)
        {
            SizeF size = g.MeasureString(txt, font);
            g.DrawString(txt, font, brush, (Game.ScreenSize.X - size.Width) * 0.5f, y);
        }


        void StartNew()
        {
            m_mode = Mode.Game;

            // This discards every character from the last round, including the old dead player.
            m_chars.Clear();
            m_player = new Character(CharacterType.Player, PointFHelper.Mul(Game.ScreenSize, 0.5f));
            m_chars.Add(m_player);

            m_score = 0;

            m_psi_active = false;                       // true if "PSI" is currently running
            m_psi_blink_timer = 0.0f;                   // timer for mouse hover blink
            m_spawn_time = 0.8f;
        }

        void MoveToMenu()
        {
            m_mode = Mode.Menu;
            m_menu_left_down = false;
            m_menu_time_in_menu = 0.0f;     // prevent immediate start when pressing button to lose game and move to menu

            // save best score
            try
            {
                // CreateSubKey also opens an existing key, so the stored value is overwritten; if
                // the write fails, the best score is kept only in memory.
                RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\PsiKeepers");
                key.SetValue("Hiscore", m_score_best.ToString());
                key.Flush();
                key.Close();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// A game starts when the button is released, not when it is pressed, and only after one
        /// second in the menu.
        /// </summary>
        void UpdateMenu(float delta_t, Controls controls)
        {
            // menu update
            m_menu_time_in_menu += delta_t;

            if (!controls.mouse_left && m_menu_left_down      // wasn't pressed, was pressed
                && m_menu_time_in_menu > 1.0f)                // dead time at start, prevent lose->menu->start instant transition thing
            {
                m_sounds.sound_click.Play();
                StartNew();
            }
            // The button state is stored every frame so the next frame can detect a press followed
            // by a release.
            m_menu_left_down = controls.mouse_left;
        }
    }
}
