/*
 * Simulates and draws the characters of a top-down game and supplies the PointF vector math they
 * use. On each tick, Character.Update picks a steering direction by type: the player from the
 * movement flags in Controls, an Enemy toward chars[0] when that entry is the player and away from
 * other enemies, and an EnemyPosessed character toward the mouse. Move then advances the position
 * and eases the facing angle. After that, overlapping characters are pushed apart and clamped to
 * Game.ScreenSize. An enemy touching any non-enemy marks both dead, and Draw renders the result as
 * rotated rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace PsiKeepers {
	public class Character {
		float m_angle = 0.0f;
		CharacterType m_char_type = CharacterType.Enemy;

		public bool IsDead { get; set; }

		public PointF Pos { get; set; }
		public float Angle {
			get { return m_angle; }
			// Every assignment, including the += in Move, goes through MathUtil.WrapRange with
			// bounds 0 and 2π, so Dir and Draw read the wrapped value.
			set { m_angle = MathUtil.WrapRange( value, 0, (float)( 2.0 * Math.PI ) ); }
		}
		public PointF Dir {
			get {
				return PointFHelper.AngleToDir( Angle );
			}
		}
		public CharacterType Type {
			get { return m_char_type; }
			// Choosing the type also picks the three brushes Draw uses, and the constructor
			// assigns through this setter so they are set from the start. Any value outside the
			// listed cases gets the Enemy colours.
			set {
				m_char_type = value;
				switch( m_char_type ) {
					case CharacterType.Player:
						m_brush_torso = Brushes.White;
						m_brush_head = Brushes.Green;
						m_brush_arms = Brushes.Gray;
						break;
					default:
					case CharacterType.Enemy:
						m_brush_torso = Brushes.Pink;
						m_brush_head = Brushes.Red;
						m_brush_arms = Brushes.DarkOliveGreen;
						break;
					case CharacterType.EnemyPosessed:
						m_brush_torso = Brushes.Pink;
						m_brush_head = Brushes.Green;
						m_brush_arms = Brushes.DarkOliveGreen;
						break;
				}
			}
		}

		float m_arm_flail_angle = (float)( Math.PI / 2.0 );

		/// <summary>
		/// Units per second, scaled by delta_t in Move. It is read only when Move gets a non-zero
		/// direction, and Update leaves dir empty for an unlisted type, so the throw is not reached
		/// from there.
		/// </summary>
		private float MoveSpeed {
			get {
				switch( m_char_type ) {
					case CharacterType.Player: return 80;
					case CharacterType.Enemy: return 40;
					case CharacterType.EnemyPosessed: return 120;
					default: throw new Exception();
				}
			}
		}

		Brush m_brush_torso, m_brush_head, m_brush_arms;
		System.Drawing.Drawing2D.Matrix m_matrix = new System.Drawing.Drawing2D.Matrix();

		public Character( CharacterType type, PointF pos ) {
			Type = type;
			Pos = pos;
		}

		public void Update( float delta_t, Controls controls, List<Character> chars ) {
			if( IsDead )
				return;

			PointF dir = PointF.Empty, look_at_dir = PointF.Empty;
			switch( Type ) {
				case CharacterType.Player:
					if( controls.plr_move_left ) dir.X -= 1;
					if( controls.plr_move_right ) dir.X += 1;
					if( controls.plr_move_up ) dir.Y -= 1;
					if( controls.plr_move_down ) dir.Y += 1;
					break;
				case CharacterType.Enemy: {
						Character plr = chars[0];
						if( plr.Type == CharacterType.Player ) {
							// The pull grows with distance: a player 100 units away gives a vector
							// of length 500. Only its direction matters, since Move normalizes
							// dir.
							dir = PointFHelper.Mul( PointFHelper.Sub( plr.Pos, Pos ), 5.0f );
							look_at_dir = dir;
						}

						// Detract from enemy-enemy positions
						foreach( Character other in chars ) {
							if( other == this )
								continue;
							if( other.Type != CharacterType.Enemy )
								continue;

							PointF other_dir = PointFHelper.Sub( other.Pos, Pos );
							float other_dist;
							other_dir = PointFHelper.UnitOrZeroAndDist( other_dir, out other_dist );
							if( other_dist < 0.01f ) {
								continue;
							}
							// Repulsion falls with the square of distance: an enemy 10 units away
							// adds 500 away from it, one 100 units away only 5, so it outweighs
							// the player pull only when enemies crowd. Near-coincident enemies are
							// skipped above because UnitOrZeroAndDist reports distance 0 there and
							// this division would fail.
							dir = PointFHelper.AddMul( dir, other_dir, -50000.0f / ( other_dist * other_dist ) );
						}
						break;
					}

				case CharacterType.EnemyPosessed:
					dir = PointFHelper.Sub( controls.mouse_pos, Pos );
					// A step is MoveSpeed times delta_t, about 4 units at 120 per second and a 33
					// ms tick, so stopping within 3 units keeps it from stepping back and forth
					// past the cursor.
					if( PointFHelper.Abs( dir ) < 3 ) {
						dir = PointF.Empty;
					}
					look_at_dir = dir;
					break;
			}

			Move( delta_t, dir, look_at_dir );

			// Run collision detection and response against other characters
			float char_rad = 7 * 2;
			// Note that small gaps missed during timesteps might cause ugly visual artifacts
			{
				// Squared (14 * 14 = 196) because Norm returns the squared length, so characters
				// overlap when their centres are under 14 units apart.
				float collide_dist = char_rad * char_rad;
				foreach( Character otherchar in chars ) {
					if( otherchar == this ) continue;

					PointF dist = PointFHelper.Sub( otherchar.Pos, Pos );
					float dist_norm = PointFHelper.Norm( dist );
					if( dist_norm >= collide_dist )
						continue;
					// The push is half the offset at zero distance and shrinks to none at the
					// threshold. For example, centres 7 apart give 196 / (49 + 196) - 0.5 = 0.3,
					// moving this character 2.1 units away. The other character applies the same
					// rule in its own Update.
					float move_distance = (collide_dist / ( dist_norm + collide_dist ) - 0.5f);
					dist = PointFHelper.Mul( dist, move_distance );
					Pos = PointFHelper.Sub( Pos, dist );

					// Die if collided with enemy
					if( ( Type == CharacterType.Enemy && otherchar.Type != CharacterType.Enemy ) ||
					    ( Type != CharacterType.Enemy && otherchar.Type == CharacterType.Enemy ) ) {
						// Kills happen only across the enemy and non-enemy divide, so two enemies
						// just push apart, while the player and an EnemyPosessed character both
						// count as non-enemies.
						IsDead = true;
						otherchar.IsDead = true;
					}
				}

				// Keeps the character inside the window area after both moving and pushing.
				Pos = Pos.ClampToRect( PointF.Empty, Game.ScreenSize );
			}
		}

		public void Draw( Graphics g ) {
			m_matrix.Reset();
			// Rotating first and then appending the translation turns the body about its own
			// centre before placing it at Pos. ResetTransform at the end stops this matrix from
			// affecting later drawing on g.
			m_matrix.Rotate( MathUtil.Rad2Deg( Angle ) );
			m_matrix.Translate( Pos.X, Pos.Y, System.Drawing.Drawing2D.MatrixOrder.Append );
			g.Transform = m_matrix;
			// The cosine of the flail angle swings the two arms by up to 1.5 units in opposite
			// directions while the character walks.
			float arm_ofs = (float)Math.Cos( m_arm_flail_angle ) * 1.5f;

			g.FillRectangle( m_brush_torso, -3, -7, 6, 14 );
			g.FillRectangle( m_brush_head, -1, -2, 6, 4 );
			g.FillRectangle( m_brush_arms, -4 + arm_ofs, -8, 10, 4 );
			g.FillRectangle( m_brush_arms, -4 - arm_ofs, 4, 10, 4 );

			g.ResetTransform();
		}

		private void Move( float delta_t, PointF dir, PointF look_at_dir ) {
			if( PointFHelper.Norm( dir ) > 0.01f ) {
				// Movement
				float movement = delta_t * MoveSpeed;
				// Normalizing gives the same speed in every direction, so diagonal player input
				// (1, 1) still covers MoveSpeed units per second. Without a look target, the
				// character faces where it walks.
				dir = PointFHelper.Unit( dir );
				Pos = PointFHelper.AddMul( Pos, dir, movement );

				// Animate arms
				m_arm_flail_angle += movement * 0.2f;
				if( PointFHelper.Norm( look_at_dir ) < 0.01f ) {
					look_at_dir = dir;
				}
			}

			// Lerp angle
			if( PointFHelper.Norm( look_at_dir ) > 0.01f ) {
				// Turns 30% of the remaining angle difference per tick, easing toward the target
				// rather than snapping.
				Angle += MathUtil.AngleDiff( Angle, look_at_dir.ToAngle() ) * 0.3f;
			}
		}
	}

	public static class PointFHelper {
		#region Arithmetics for PointF
		public static PointF Add( this PointF p1, PointF p2 ) {
			return new PointF( p1.X + p2.X, p1.Y + p2.Y );
		}

		public static PointF AddMul( this PointF p1, PointF p2, float scale ) {
			return new PointF( p1.X + p2.X * scale, p1.Y + p2.Y * scale );
		}

		public static PointF Sub( this PointF p1, PointF p2 ) {
			return new PointF( p1.X - p2.X, p1.Y - p2.Y );
		}

		public static PointF Mul( this PointF pt, float scale ) {
			return new PointF( pt.X * scale, pt.Y * scale );
		}

		public static float Dot( this PointF p1, PointF p2 ) {
			return p1.X * p2.X + p1.Y * p2.Y;
		}

		/// <summary>
		/// Norm is the squared length, and Abs is the true length.
		/// </summary>
		public static float Norm( this PointF p1 ) {
			return Dot( p1, p1 );
		}

		public static float Abs( this PointF p1 ) {
			return (float)Math.Sqrt( Norm( p1 ) );
		}

		public static float DistanceTo( this PointF p1, PointF p2 ) {
			return Abs( Sub( p2, p1 ) );
		}

		/// <summary>
		/// Normalize this, throw an exception if we're dealing with a zero vector
		/// </summary>
		public static PointF Unit( this PointF p1 ) {
			float len = Abs( p1 );
			if( len < 0.0001f ) {
				throw new Exception( "Trying to normalize a zero vector!" );
			}
			return Mul( p1, 1 / len );
		}

		/// <summary>
		/// Normalize this, throw an exception if we're dealing with a zero vector
		/// </summary>
		public static PointF UnitAndDist( this PointF p1, out float dist ) {
			float len = Abs( p1 );
			if( len < 0.0001f ) {
				throw new Exception( "Trying to normalize a zero vector!" );
			}
			dist = len;
			return Mul( p1, 1 / len );
		}

		/// <summary>
		/// Uses the same threshold as Unit but returns PointF.Empty instead of throwing, for
		/// callers that can meet a zero vector.
		/// </summary>
		public static PointF UnitOrZero( this PointF p1 ) {
			float len = Abs( p1 );
			if( len < 0.0001f ) {
				return PointF.Empty;
			}
			return Mul( p1, 1 / len );
		}

		/// <summary>
		/// Reports distance 0 for a near-zero vector, which Update uses to skip enemies standing on
		/// top of each other.
		/// </summary>
		public static PointF UnitOrZeroAndDist( this PointF p1, out float dist ) {
			float len = Abs( p1 );
			if( len < 0.0001f ) {
				dist = 0;
				return PointF.Empty;
			}
			dist = len;
			return Mul( p1, 1 / len );
		}

		public static PointF AngleToDir( float rad ) {
			return new PointF( (float)Math.Cos( rad ), (float)Math.Sin( rad ) );
		}

		public static float ToAngle( this PointF p1 ) {
			return (float)Math.Atan2( p1.Y, p1.X );
		}

		public static PointF ClampToRect( this PointF p, PointF p1, PointF p2 ) {
			// Each coordinate goes to MathUtil.Clamp with the matching p1 and p2 components as
			// bounds. Update passes PointF.Empty and Game.ScreenSize.
			return new PointF( MathUtil.Clamp( p.X, p1.X, p2.X ), MathUtil.Clamp( p.Y, p1.Y, p2.Y ) );
		}
		#endregion
	}
}
