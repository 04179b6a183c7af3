/*
 * Tests Game, Character and FormMain with xUnit, reading private fields and calling private
 * handlers by reflection while stepping time by hand. Most tests build a Game, start a round with
 * a click, place enemies straight into its character list, then call Update in fixed steps and
 * check mode, score, positions or drawn pixels. The constructor sets the static screen size and
 * records the stored best score, which Dispose writes back afterwards. Helpers build on each
 * other: StartRound gets past the menu, and RamTwoEnemies or KillPlayer then take a round to
 * scoring or to its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PsiKeepers.Tests {
	/// <summary>
	/// Drives Game as FormMain's timer does, one 33 ms step at a time. Every Game saves the best
	/// score to the registry, so each test puts back the stored value it found.
	/// </summary>
	public class GameTests : IDisposable {
		/// <summary>
		/// Fixed step in seconds for every Update here; expected positions below work out as steps
		/// × Dt × speed.
		/// </summary>
		const float Dt = 0.033f;
		const string KeyPath = "Software\\PsiKeepers";
		/// <summary>
		/// Its centre (332.5, 246.5) is where the player is expected to start.
		/// </summary>
		static readonly PointF Screen = new PointF( 665, 493 );
		/// <summary>
		/// Null when the key or value is absent; Dispose restores from it.
		/// </summary>
		readonly string m_stored_best;

		public GameTests() {
			// ScreenSize is static and so shared by every Game, so it is set before any Game is
			// built.
			Game.ScreenSize = Screen;
			using( RegistryKey key = Registry.CurrentUser.OpenSubKey( KeyPath ) ) {
				// A value that is not a string also gives null, so Dispose then deletes the key.
				m_stored_best = key == null ? null : key.GetValue( "Hiscore" ) as string;
			}
		}

		public void Dispose() {
			StoreBest( m_stored_best );
		}

		#region Helpers
		/// <summary>
		/// Null deletes the whole key instead of writing a value; passing false makes a missing key
		/// no error.
		/// </summary>
		static void StoreBest( string value ) {
			if( value == null ) {
				Registry.CurrentUser.DeleteSubKeyTree( KeyPath, false );
				return;
			}
			using( RegistryKey key = Registry.CurrentUser.CreateSubKey( KeyPath ) ) {
				key.SetValue( "Hiscore", value );
			}
		}

		/// <summary>
		/// Expects the key to exist, as it does after a Game has saved a best score; a missing key
		/// would throw here.
		/// </summary>
		static string StoredBest() {
			using( RegistryKey key = Registry.CurrentUser.OpenSubKey( KeyPath ) ) {
				return (string)key.GetValue( "Hiscore" );
			}
		}

		/// <summary>
		/// GetField returns null for a renamed field, so a rename makes this throw rather than fail
		/// an assert.
		/// </summary>
		static T Get<T>( object obj, string field ) {
			return (T)obj.GetType().GetField( field, BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( obj );
		}

		static object Call( object obj, string method, params object[] args ) {
			return obj.GetType().GetMethod( method, BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( obj, args );
		}

		/// <summary>
		/// Compares the mode by its ToString text, so the tests need no access to its type.
		/// </summary>
		static string ModeOf( Game game ) {
			return Get<object>( game, "m_mode" ).ToString();
		}

		static List<Character> Chars( Game game ) {
			return Get<List<Character>>( game, "m_chars" );
		}

		static Character Player( Game game ) {
			return Get<Character>( game, "m_player" );
		}

		/// <summary>
		/// Reads each circle's public color field as an int; the tests tell a possession pulse from
		/// a miss by these values.
		/// </summary>
		static List<int> CircleColors( Game game ) {
			return Get<IList>( game, "m_visual_circles" ).Cast<object>()
				.Select( c => (int)c.GetType().GetField( "color" ).GetValue( c ) ).ToList();
		}

		static void Run( Game game, Controls controls, int ticks ) {
			for( int i = 0; i < ticks; ++i ) {
				game.Update( Dt, controls );
			}
		}

		/// <summary>
		/// Press on one step and release on the next; a round starts on the release, not the press.
		/// </summary>
		static void Click( Game game, Controls controls ) {
			controls.mouse_left = true;
			game.Update( Dt, controls );
			controls.mouse_left = false;
			game.Update( Dt, controls );
		}

		/// <summary>
		/// A fresh Game opens in Menu, so this click puts it into Game mode.
		/// </summary>
		static Game StartRound( Controls controls ) {
			Game game = new Game();
			Click( game, controls );
			return game;
		}

		/// <summary>
		/// Bypasses timed spawning so that positions and distances are exact.
		/// </summary>
		static Character AddEnemy( Game game, float x, float y ) {
			Character enemy = new Character( CharacterType.Enemy, new PointF( x, y ) );
			Chars( game ).Add( enemy );
			return enemy;
		}

		/// <summary>
		/// The black background means Lit counts only what Game.Draw paints.
		/// </summary>
		static Bitmap Draw( Game game, Controls controls ) {
			Bitmap bmp = new Bitmap( (int)Screen.X, (int)Screen.Y );
			using( Graphics g = Graphics.FromImage( bmp ) ) {
				g.Clear( Color.Black );
				game.Draw( g, controls );
			}
			return bmp;
		}

		/// <summary>
		/// Right and Bottom are exclusive, so the loop scans exactly Width × Height pixels.
		/// </summary>
		static int Count( Bitmap bmp, Rectangle area, Func<Color, bool> match ) {
			int n = 0;
			for( int y = area.Top; y < area.Bottom; ++y ) {
				for( int x = area.Left; x < area.Right; ++x ) {
					if( match( bmp.GetPixel( x, y ) ) ) ++n;
				}
			}
			return n;
		}

		/// <summary>
		/// A pixel counts as drawn when its channels add up to more than 100: (40,40,40) gives 120
		/// and counts, black gives 0 and does not.
		/// </summary>
		static int Lit( Bitmap bmp, Rectangle area ) {
			return Count( bmp, area, c => c.R + c.G + c.B > 100 );
		}

		/// <summary>
		/// Red must be above 100 and at least 21 above green: (255,100,100) passes because 255 &gt;
		/// 120, white fails because 255 is not more than 275.
		/// </summary>
		static int Reddish( Bitmap bmp, Rectangle area ) {
			return Count( bmp, area, c => c.R > 100 && c.R > c.G + 20 );
		}

		/// <summary>
		/// Possesses an enemy and steers it into a second one, as a player would.
		/// </summary>
		static void RamTwoEnemies( Game game, Controls controls ) {
			// The two enemies are 60 px apart on the same row.
			Character held = AddEnemy( game, 100, 100 );
			Character target = AddEnemy( game, 160, 100 );
			// The cursor starts on held, so the press takes that enemy.
			controls.mouse_pos = held.Pos;
			controls.mouse_left = true;
			// Stops when held dies or after 60 steps, about 2 s; after the first step the cursor
			// follows target, so held walks at it.
			for( int i = 0; i < 60 && !held.IsDead; ++i ) {
				game.Update( Dt, controls );
				controls.mouse_pos = target.Pos;
			}
			controls.mouse_left = false;
			game.Update( Dt, controls );
			Assert.True( held.IsDead && target.IsDead );
		}

		/// <summary>
		/// The enemy starts 5 px from the player, so the two touch at once; callers then expect
		/// Menu.
		/// </summary>
		static void KillPlayer( Game game, Controls controls ) {
			Character plr = Player( game );
			AddEnemy( game, plr.Pos.X + 5, plr.Pos.Y );
			Run( game, controls, 2 );
		}
		#endregion

		#region Jobs
		[Fact]
		public void LaunchShowsTheMenuWithScoreZeroAndTheStoredBest() {
			// The Game should read this "7" as its best score when it is built.
			StoreBest( "7" );
			using( FormMain form = new FormMain() ) {
				Assert.Equal( new Size( 665, 493 ), form.ClientSize );
				Game game = Get<Game>( form, "m_game" );
				Assert.Equal( "Menu", ModeOf( game ) );
				Assert.Equal( 0, Get<int>( game, "m_score" ) );
				Assert.Equal( 7, Get<int>( game, "m_score_best" ) );

				// No message loop runs, so the timer handler is called directly before the form is
				// painted.
				for( int i = 0; i < 60; ++i ) {
					Call( form, "timerMain_Tick", form, EventArgs.Empty );
				}
				Bitmap bmp = new Bitmap( 665, 493 );
				using( Graphics g = Graphics.FromImage( bmp ) ) {
					Call( form, "FormMain_Paint", form, new PaintEventArgs( g, form.ClientRectangle ) );
				}
				// Each region is only checked for lit pixels, not for exact text or layout.
				Assert.True( Lit( bmp, new Rectangle( 0, 0, 150, 60 ) ) > 0, "HUD" );
				Assert.True( Lit( bmp, new Rectangle( 150, 20, 365, 80 ) ) > 0, "title" );
				Assert.True( Lit( bmp, new Rectangle( 0, 160, 665, 160 ) ) > 0, "instructions" );
				Assert.True( Lit( bmp, new Rectangle( 0, 420, 665, 73 ) ) > 0, "start prompt" );
			}
		}

		[Fact]
		public void ReleasingTheButtonStartsARoundAndEnemiesSpawnOnTheEdgesEverFaster() {
			Controls controls = new Controls();
			Game game = new Game();
			// Pressing alone keeps the menu; only the release in the next step starts the round.
			controls.mouse_left = true;
			game.Update( Dt, controls );
			Assert.Equal( "Menu", ModeOf( game ) );
			controls.mouse_left = false;
			game.Update( Dt, controls );

			Assert.Equal( "Game", ModeOf( game ) );
			Sounds sounds = Get<Sounds>( game, "m_sounds" );
			// Each public Sounds field must be a SoundPlayer whose stream has been loaded.
			Assert.All( typeof( Sounds ).GetFields(), f => Assert.NotNull( ( (SoundPlayer)f.GetValue( sounds ) ).Stream ) );
			Assert.Same( Player( game ), Chars( game )[0] );
			// 665 / 2 and 493 / 2: the player starts at the centre.
			Assert.Equal( new PointF( 332.5f, 246.5f ), Player( game ).Pos );
			// Steps until the first enemy spawns.
			while( Chars( game ).Count < 2 ) {
				game.Update( Dt, controls );
			}
			PointF p = Chars( game )[1].Pos;
			// The spawn lies less than 2 px from the nearest window edge.
			Assert.True( Math.Min( Math.Min( p.X, Screen.X - p.X ), Math.Min( p.Y, Screen.Y - p.Y ) ) < 2 );

			// After about 2 more seconds, the spawn interval and both fades must have moved past
			// their thresholds.
			Run( game, controls, 60 );
			Assert.True( Chars( game ).Count > 3 );
			Assert.True( Get<float>( game, "m_spawn_time" ) < 0.8f );
			Assert.True( Get<float>( game, "m_score_alpha" ) > 0.9f );
			Assert.True( Get<float>( game, "m_menu_alpha" ) < 0.1f );
		}

		[Fact]
		public void KeysMoveThePlayerAndAreReleasedWhenTheFormLosesFocus() {
			using( FormMain form = new FormMain() ) {
				Controls controls = Get<Controls>( form, "m_controls" );
				Game game = Get<Game>( form, "m_game" );
				// Uses the form's own Controls, so the key handlers write into the object that
				// Update reads.
				Click( game, controls );

				Call( form, "FormMain_KeyDown", form, new KeyEventArgs( Keys.D ) );
				Call( form, "FormMain_KeyDown", form, new KeyEventArgs( Keys.Up ) );
				Run( game, controls, 10 );
				// Diagonal movement at 80 px/s is split by √2: 10 × 0.033 × 80 / 1.414 ≈ 18.7 px
				// on each axis.
				Assert.Equal( 332.5f + 10 * Dt * 80 / (float)Math.Sqrt( 2 ), Player( game ).Pos.X, 1 );
				Assert.Equal( 246.5f - 10 * Dt * 80 / (float)Math.Sqrt( 2 ), Player( game ).Pos.Y, 1 );

				Call( form, "FormMain_KeyUp", form, new KeyEventArgs( Keys.Up ) );
				Assert.False( controls.plr_move_up );
				// The form was never shown, so it has no focus and the tick lets go of D.
				Call( form, "timerMain_Tick", form, EventArgs.Empty );
				Assert.False( controls.plr_move_right );
			}
		}

		[Fact]
		public void AnEnemyThatReachesThePlayerEndsTheRound() {
			Controls controls = new Controls();
			Game game = StartRound( controls );
			// The enemy starts 67.5 px to the right of the player, on the same row.
			Character enemy = AddEnemy( game, 400, 246.5f );
			Run( game, controls, 10 );
			Assert.True( Player( game ).IsDead || enemy.Pos.X < 390, "the enemy chases the player" );
			// Waits up to 100 steps for the contact; the extra step after it lets the round end.
			for( int i = 0; i < 100 && !Player( game ).IsDead; ++i ) {
				game.Update( Dt, controls );
			}
			game.Update( Dt, controls );

			Assert.True( enemy.IsDead );
			Assert.Equal( "Menu", ModeOf( game ) );
			Assert.Equal( 0, Get<int>( game, "m_score" ) );
			// In the menu, added enemies must be gone within 60 steps.
			AddEnemy( game, 100, 100 );
			Run( game, controls, 60 );
			Assert.Empty( Chars( game ) );
		}

		[Fact]
		public void HoldingTheButtonPossessesAnEnemyThatWalksToTheCursor() {
			Controls controls = new Controls();
			Game game = StartRound( controls );
			Character enemy = AddEnemy( game, 100, 100 );
			// The cursor is 10 px from the enemy, which is within reach.
			controls.mouse_pos = new PointF( 110, 100 );
			controls.mouse_left = true;
			game.Update( Dt, controls );

			Assert.Equal( CharacterType.EnemyPosessed, enemy.Type );
			Assert.Equal( 1, CircleColors( game ).Count( c => c == 0x69E6FF ) );
			controls.mouse_pos = new PointF( 200, 100 );
			Run( game, controls, 10 );
			// Eleven steps of movement at 120 px/s, counting the press step: 100 + 11 × 0.033 ×
			// 120 ≈ 143.6.
			Assert.Equal( 100 + 11 * Dt * 120, enemy.Pos.X, 1 );
			// The button is held about 0.36 s, so at least two pulses must appear.
			Assert.True( CircleColors( game ).Count( c => c == 0x69E6FF ) >= 2, "pulses every 0.2 s" );

			controls.mouse_left = false;
			game.Update( Dt, controls );
			Assert.Equal( CharacterType.Enemy, enemy.Type );
		}

		[Fact]
		public void RammingAPossessedEnemyIntoAnotherScoresBoth() {
			// The stored 1 is below the expected 2, so the best score must rise.
			StoreBest( "1" );
			Controls controls = new Controls();
			Game game = StartRound( controls );
			RamTwoEnemies( game, controls );

			Assert.Equal( 2, Get<int>( game, "m_score" ) );
			Assert.Equal( 2, Get<int>( game, "m_score_best" ) );
			Assert.NotEmpty( Get<IList>( game, "m_particles" ) );
		}

		[Fact]
		public void TheBestScoreIsSavedWhenTheMenuComesUpAndReadAtLaunch() {
			// After the round ends, the registry must hold "2", and a new Game must read it back.
			StoreBest( "0" );
			Controls controls = new Controls();
			Game game = StartRound( controls );
			RamTwoEnemies( game, controls );
			KillPlayer( game, controls );

			Assert.Equal( "Menu", ModeOf( game ) );
			Assert.Equal( "2", StoredBest() );
			Assert.Equal( 2, Get<int>( new Game(), "m_score_best" ) );
		}

		[Fact]
		public void ThePlayFieldIsDrawn() {
			Controls controls = new Controls();
			Game game = StartRound( controls );
			Run( game, controls, 15 );
			controls.mouse_pos = new PointF( 500, 400 );
			Bitmap bmp = Draw( game, controls );

			// The player is drawn white at the screen centre.
			Assert.Equal( Color.White.ToArgb(), bmp.GetPixel( 330, 246 ).ToArgb() );
			Color glow = bmp.GetPixel( 350, 262 );
			Assert.True( glow.G > glow.B && glow.B > 0, "background glow" );
			// The ring lights pixels within the 70 px box around the cursor but leaves its 20 px
			// core dark.
			Assert.True( Lit( bmp, new Rectangle( 465, 365, 70, 70 ) ) > 50, "PSI ring" );
			Assert.Equal( 0, Lit( bmp, new Rectangle( 490, 390, 20, 20 ) ) );
			Assert.True( Lit( bmp, new Rectangle( 0, 0, 150, 60 ) ) > 0, "HUD" );

			// Particles are expected near the collision around (100..160, 100); the press at (600,
			// 50) must leave a red miss circle there.
			RamTwoEnemies( game, controls );
			controls.mouse_pos = new PointF( 600, 50 );
			controls.mouse_left = true;
			game.Update( Dt, controls );
			bmp = Draw( game, controls );
			Assert.True( Reddish( bmp, new Rectangle( 70, 40, 140, 120 ) ) > 20, "particles" );
			Assert.True( Reddish( bmp, new Rectangle( 580, 30, 40, 40 ) ) > 40, "miss circle" );
		}
		#endregion

		#region Rules
		[Theory]
		[InlineData( CharacterType.Enemy, CharacterType.Enemy, false )]
		[InlineData( CharacterType.Enemy, CharacterType.Player, true )]
		[InlineData( CharacterType.EnemyPosessed, CharacterType.Enemy, true )]
		[InlineData( CharacterType.Player, CharacterType.EnemyPosessed, false )]
		public void OnlyAPlainEnemyKillsWhatItTouches( CharacterType a, CharacterType b, bool dies ) {
			// Only first is updated, with second 8 px away; per row, both die or neither does.
			Character first = new Character( a, new PointF( 100, 100 ) );
			Character second = new Character( b, new PointF( 108, 100 ) );
			first.Update( Dt, new Controls(), new List<Character> { first, second } );
			Assert.Equal( dies, first.IsDead );
			Assert.Equal( dies, second.IsDead );
		}

		[Fact]
		public void CharactersStayInsideTheWindow() {
			Controls controls = new Controls { plr_move_left = true, plr_move_up = true };
			// Moving up and left from (1, 1) must stop at (0, 0), not go negative.
			Character plr = new Character( CharacterType.Player, new PointF( 1, 1 ) );
			plr.Update( Dt, controls, new List<Character> { plr } );
			Assert.Equal( PointF.Empty, plr.Pos );
		}

		[Fact]
		public void AnglesWrapAndCharactersTurnTheShortWay() {
			Character plr = new Character( CharacterType.Player, new PointF( 300, 300 ) );
			// The Angle setter wraps into [0, 2π): -0.5 gives 2π - 0.5 and 4π + 1 gives 1.
			plr.Angle = -0.5f;
			Assert.Equal( 2 * Math.PI - 0.5, plr.Angle, 4 );
			plr.Angle = (float)( 4 * Math.PI + 1 );
			Assert.Equal( 1, plr.Angle, 4 );

			// Facing 300 degrees and walking toward 0: 30% of the 60 degree turn, not of -300.
			plr.Angle = (float)( 300 * Math.PI / 180 );
			plr.Update( Dt, new Controls { plr_move_right = true }, new List<Character> { plr } );
			// 300 + 0.3 × 60 = 318 degrees.
			Assert.Equal( 318 * Math.PI / 180, plr.Angle, 3 );

			Game game = new Game();
			// The PSI graphic spins at 200 degrees/s even in the menu, wrapping at 360: 61 × 0.033
			// × 200 = 402.6, which gives 42.6.
			Run( game, new Controls(), 61 );
			Assert.Equal( 61 * Dt * 200 % 360, Get<float>( game, "m_psi_gfx_angle" ), 1 );
		}

		[Fact]
		public void PsiTakesTheNearestEnemyWithin30PxOrMisses() {
			Controls controls = new Controls();
			Game game = StartRound( controls );
			// far is 25 px from the cursor and near is 10 px; both are within 30, so the nearest
			// one is taken.
			Character far = AddEnemy( game, 125, 100 );
			Character near = AddEnemy( game, 100, 110 );
			controls.mouse_pos = new PointF( 100, 100 );
			controls.mouse_left = true;
			game.Update( Dt, controls );
			Assert.Equal( CharacterType.EnemyPosessed, near.Type );
			Assert.Equal( CharacterType.Enemy, far.Type );

			controls.mouse_left = false;
			game.Update( Dt, controls );
			Character outside = AddEnemy( game, 400, 50 );
			// The enemy is 31 px from the cursor, just outside reach, so the press misses.
			controls.mouse_pos = new PointF( 400, 81 );
			controls.mouse_left = true;
			game.Update( Dt, controls );
			Assert.Equal( CharacterType.Enemy, outside.Type );
			Assert.Contains( 0xFF6464, CircleColors( game ) );
		}

		[Fact]
		public void TheMenuStartsOnReleaseOnlyAfterOneSecond() {
			Controls controls = new Controls();
			Game game = StartRound( controls );
			KillPlayer( game, controls );
			Assert.Equal( "Menu", ModeOf( game ) );

			// A click right after the round ends must not restart it.
			Click( game, controls );
			Assert.Equal( "Menu", ModeOf( game ) );
			controls.mouse_left = true;
			// About 34 steps have passed since the menu came up, 34 × 0.033 ≈ 1.12 s, so this
			// release starts the round.
			Run( game, controls, 30 );
			Assert.Equal( "Menu", ModeOf( game ) );
			controls.mouse_left = false;
			game.Update( Dt, controls );
			Assert.Equal( "Game", ModeOf( game ) );
		}

		[Theory]
		[InlineData( null )]
		[InlineData( "lots" )]
		public void AMissingOrBadStoredBestGivesZero( string stored ) {
			StoreBest( stored );
			Assert.Equal( 0, Get<int>( new Game(), "m_score_best" ) );
		}
		#endregion
	}
}
