/*
 * Plain data holder whose three strings start empty and whose two integers default to 300 and 3.
 */
namespace Torlenor {
    // ═══════ Device-login server response ═══════
    public class DeviceLoginStart {
        public string id        = "";
        public string proof     = "";
        public string code      = "";
        public int    expiresIn = 300;
        public int    interval  = 3;
    }

}
