using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    public class WheelTests
    {
        private static readonly Vector3 Centre = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);

        private static int Release(QuickWheel wheel, Vector3 mouse)
        {
            Input.mousePosition = mouse; Input.Release(KeyCode.Mouse2);
            return wheel.Poll();
        }

        [Fact]
        public void PicksTheHoveredCommandOnReleaseOrClickAndFreesTheCursorMeanwhile()
        {
            var wheel = new QuickWheel();
            Input.Press(KeyCode.Mouse2); Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            wheel.Open(KeyCode.Mouse2, true);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Input.mousePosition = Centre + new Vector3(5, 80, 0);
            Assert.Equal(-1, wheel.Poll());
            // Just right of the top in the inner ring is the first command; the centre opens settings.
            Assert.Equal(0, Release(wheel, Centre + new Vector3(5, 80, 0)));
            Assert.False(wheel.IsOpen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Input.Press(KeyCode.Mouse2); wheel.Open(KeyCode.Mouse2, true);
            Assert.Equal(-2, Release(wheel, Centre));
            // Just left of the top in the outer ring is the last of the 44 commands.
            Input.Press(KeyCode.Mouse2); wheel.Open(KeyCode.Mouse2, true);
            Assert.Equal(43, Release(wheel, Centre + new Vector3(-5, 60 + 46 * 4.5f, 0)));
            Input.Press(KeyCode.Mouse2); wheel.Open(KeyCode.Mouse2, true);
            Assert.Equal(-1, Release(wheel, Centre + new Vector3(0, 400, 0)));
            // Click mode: letting go of the key picks nothing; a left click picks the hovered command, or nothing outside the rings.
            wheel.Open(KeyCode.Mouse2, false); Input.mousePosition = Centre + new Vector3(5, 80, 0);
            Assert.Equal(-1, wheel.Poll());
            Assert.True(wheel.IsOpen);
            Input.Press(KeyCode.Mouse0); Input.Release(KeyCode.Mouse0);
            Assert.Equal(0, wheel.Poll());
            wheel.Open(KeyCode.Mouse2, false); Input.mousePosition = Centre + new Vector3(0, 400, 0);
            Assert.Equal(-1, wheel.Poll());
            Assert.False(wheel.IsOpen);
        }
    }
}
