/*
 * A floor switch that counts as pressed while any other non-portal object is within 0.5 units of
 * it on the XZ plane. Each change of that state flips ShouldBeClosed on every ODoor sharing its
 * LinkId, and the same LinkId sets the colour of its two meshes, which are loaded once and shared
 * by all switches. It draws lifted while pressed, with a pulsing additive glow while released.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Portal_2D.Objects
{
    public class OSwitch : GameObject
    {
        #region Variables

        private static ModelMesh buttonMesh = null;
        private static ModelMesh buttonShadowMesh = null;

        bool oldState = false;

        /// <summary>
        /// Indexed by LinkId, so drawing needs LinkId within 0..6.
        /// </summary>
        public static Color[] LinkColours = new Color[]
        {
            new Color( 128, 255, 128 ),         // 0
            new Color( 255, 255, 128 ),         // 1
            new Color( 255, 184, 128 ),          // 2
            new Color( 255, 128, 128 ),         // 3
            new Color( 255, 128, 255 ),         // 4
            new Color( 128, 128, 255 ),         // 5
            new Color( 128, 255, 255 )          // 6
        };
        public int LinkId = 0;

        #endregion

        #region Initialisation

        public OSwitch( )
        {
            
        }

        protected override void LoadContent( )
        {
            if( buttonMesh == null )
                buttonMesh = TileTemplate.GetLevelMesh( "button" );

            if (buttonShadowMesh == null)
                buttonShadowMesh = TileTemplate.GetLevelMesh("button_shadow");

            base.LoadContent( );
        }
        #endregion

        #region Update
        public override void Update(GameTime gameTime)
        {
            bool pressed = false;

            for( int i = 0; i < World.Objects.Count; i++ )
            {
                GameObject obj = World.Objects[ i ];

                if( obj == this || obj is Portal )
                    continue;

                // 0.25 is the squared radius, so anything within 0.5 units horizontally presses
                // the switch, whatever its height.
                if( Vector2.DistanceSquared( obj.Translation.XZ( ), Translation.XZ( ) ) < 0.25f )        // Magic number
                {
                    pressed = true;
                    break;
                }
            }

            // Doors are toggled rather than set, so a press and the later release each flip a
            // linked door once.
            if( pressed != oldState )
            {
                // Inform all links
                for( int i = 0; i < World.Objects.Count; i++ )
                {
                    GameObject obj = World.Objects[ i ];

                    if( obj is ODoor && ( obj as ODoor ).LinkId == LinkId )
                        ( obj as ODoor ).ShouldBeClosed = !( obj as ODoor ).ShouldBeClosed;
                }

                oldState = pressed;
            }

            base.Update(gameTime);
        }
        #endregion

        #region Drawing

        /// <summary>
        /// The effect belongs to a static mesh shared by every switch, so colour and alpha are set
        /// for this draw and then put back; vertex colouring is left on afterwards.
        /// </summary>
        private void DrawModel( ModelMesh mesh, float alpha )
        {
            BasicEffect effect = mesh.Effects[0] as BasicEffect;

            effect.VertexColorEnabled = false;

            Vector3 origCol = effect.DiffuseColor;
            effect.DiffuseColor = LinkColours[ LinkId ].ToVector3( );
            effect.Alpha = alpha;
            Renderer.DrawMesh( mesh );
            effect.VertexColorEnabled = true;
            effect.Alpha = 1f;
            effect.DiffuseColor = origCol;
        }
        
        public override void Draw(GameTime gameTime)
        {
            if (buttonMesh != null)
            {
                // Base
                Renderer.PushWorld(Transform * Matrix.CreateTranslation(0f, oldState ? 0.2f : 0.11f, 0f) );
                // With the outer lift of 0.2 when pressed or 0.11 when released, this -0.11 puts
                // the base at 0.09 or 0; the glow, drawn after PopWorld, keeps the outer height.
                Renderer.PushWorld( Matrix.CreateTranslation( 0f, -0.11f, 0f ) );

                DrawModel(buttonMesh, 0.8f);
                
                Renderer.PopWorld( );

                // Released, the glow pulses between 0.7 and 1.0 with a 2-second period; pressed,
                // it holds at 0.5. Scaled by 0.7, the alpha is 0.49 to 0.7, or 0.35.
                float pulseScalar = oldState ? 0.5f : (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds * MathHelper.Pi) * 0.15f + 0.85f;

                // Additive blending brightens whatever lies behind the glow; AlphaBlend is
                // restored afterwards for later draws.
                GraphicsDevice.BlendState = BlendState.Additive;
                DrawModel(buttonShadowMesh, pulseScalar * 0.7f);
                GraphicsDevice.BlendState = BlendState.AlphaBlend;
                Renderer.PopWorld( );           // GameObject
            }

            base.Draw(gameTime);
        }

        #endregion
    }
}
