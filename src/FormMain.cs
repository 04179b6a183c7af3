/*
 * Hosts the game in a fixed-size window. A 33 ms timer calls Game.Update with the shared Controls
 * object and invalidates the form, whose Paint handler clears to black and calls Game.Draw.
 * Keyboard and mouse handlers only write into that Controls object, so input takes effect on the
 * next tick.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PsiKeepers {
	public class FormMain : Form {
		private Controls m_controls;
		private Game m_game;

		#region Windows Forms stuff

		protected override void Dispose(bool disposing) {
			if( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.timerMain = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// timerMain
			// 
			this.timerMain.Enabled = true;
			this.timerMain.Interval = 33;
			this.timerMain.Tick += new System.EventHandler(this.timerMain_Tick);
			// 
			// FormMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(665, 493);
			this.Cursor = System.Windows.Forms.Cursors.Cross;
			this.DoubleBuffered = true;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormMain";
			this.Text = "Psi Keepers - Ludum Dare #18 game - Alex \"Nova\" Example -- http://www.author.example/";
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.FormMain_Paint);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyDown);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyUp);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormMain_MouseDown);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormMain_MouseMove);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.FormMain_MouseUp);
			this.ResumeLayout(false);

		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timerMain;

		#endregion

		public FormMain() {
			InitializeComponent();

			// Game.ScreenSize comes from the client area, which Character.Update uses to clamp
			// positions.
			Game.ScreenSize = new PointF( ClientSize.Width, ClientSize.Height );
			m_controls = new Controls();
			m_game = new Game();
		}

		private void FormMain_Paint(object sender, PaintEventArgs e) {
			Graphics g = e.Graphics;
			g.Clear(Color.Black);
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			m_game.Draw( g, m_controls );
		}

		private void timerMain_Tick(object sender, EventArgs e) {
			// Key-up events reach only the focused window, so input is reset on every tick while
			// focus is elsewhere. Otherwise a key held when focus left would stay pressed.
			if( !Focused ) {
				m_controls.Reset();
			}
			// The step is the fixed timer interval, 0.033 s, not the measured time between ticks.
			m_game.Update( timerMain.Interval / 1000.0f, m_controls );
			Invalidate();
		}

		private void FormMain_KeyDown(object sender, KeyEventArgs e) {
			HandleKey( e.KeyCode, true );
		}

		private void FormMain_KeyUp(object sender, KeyEventArgs e) {
			HandleKey( e.KeyCode, false );
		}

		private void HandleKey( Keys key, bool is_down ) {
			// Arrow keys and WASD set the same flags, and other keys are ignored.
			switch( key ) {
				case Keys.Left:
				case Keys.A:
					m_controls.plr_move_left = is_down;
					break;
				case Keys.Right:
				case Keys.D:
					m_controls.plr_move_right = is_down;
					break;
				case Keys.Up:
				case Keys.W:
					m_controls.plr_move_up = is_down;
					break;
				case Keys.Down:
				case Keys.S:
					m_controls.plr_move_down = is_down;
					break;
			}
		}

		private void FormMain_MouseDown(object sender, MouseEventArgs e) {
			if( e.Button == MouseButtons.Left ) {
				m_controls.mouse_left = true;
			}
			m_controls.mouse_pos.X = e.X;
			m_controls.mouse_pos.Y = e.Y;
		}

		private void FormMain_MouseUp(object sender, MouseEventArgs e) {
			if( e.Button == MouseButtons.Left ) {
				m_controls.mouse_left = false;
			}
			m_controls.mouse_pos.X = e.X;
			m_controls.mouse_pos.Y = e.Y;
		}

		private void FormMain_MouseMove(object sender, MouseEventArgs e) {
			m_controls.mouse_pos.X = e.X;
			m_controls.mouse_pos.Y = e.Y;
		}
	}
}
