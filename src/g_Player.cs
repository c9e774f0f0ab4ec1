/*
 * Shares one static instance that carries a settable XNA player index.
 */
namespace EasyStorage
{
    public class g_Player
    {
        /// <summary>
        /// Defaults to PlayerIndex.One, the enum's zero value, until assigned.
        /// </summary>
        public Microsoft.Xna.Framework.PlayerIndex ControllingPlayer;
        public static g_Player GET= new g_Player();
    }
}
