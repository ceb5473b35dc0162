/*
 * The quick command wheel: five rings around the screen centre holding the commands, inner ring
 * first and each ring clockwise from the top. Opened by its key, it picks the command under the
 * mouse when the key is released (hold) or on a left click (click mode); the centre stands for the
 * settings window and a pick outside the rings closes it with nothing. The cursor is freed while
 * the wheel is open and restored when it closes.
 */
using UnityEngine;

namespace VelriRix
{
    internal sealed class QuickWheel
    {
        internal static readonly int[] Rings = { 6, 8, 9, 10, 11 };
        internal const float Center = 60f, RingWidth = 46f;
        internal bool IsOpen { get; private set; }
        private KeyCode key;
        private bool hold, oldVisible;
        private CursorLockMode oldLock;

        internal void Open(KeyCode key, bool hold)
        {
            if (IsOpen) return;
            this.key = key; this.hold = hold; oldLock = Cursor.lockState; oldVisible = Cursor.visible;
            IsOpen = true; Unlock();
        }

        internal void Unlock() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

        internal void Close()
        {
            if (!IsOpen) return;
            IsOpen = false; Cursor.lockState = oldLock; Cursor.visible = oldVisible;
        }

        internal void Dispose() { Close(); }

        /// <summary>
        /// -1 while nothing is picked; on the release or click it closes and returns the hovered
        /// command index, -2 for the centre, or -1 outside the rings.
        /// </summary>
        internal int Poll()
        {
            if (!IsOpen || (hold ? Input.GetKey(key) : !Input.GetMouseButtonDown(0))) return -1;
            int picked = Hovered(); Close();
            return picked;
        }

        private int Hovered()
        {
            float x = Input.mousePosition.x - Screen.width / 2f, y = Input.mousePosition.y - Screen.height / 2f;
            float distance = Mathf.Sqrt(x * x + y * y);
            if (distance < Center) return -2;
            int ring = (int)((distance - Center) / RingWidth), first = 0;
            if (ring >= Rings.Length) return -1;
            for (int r = 0; r < ring; r++) first += Rings[r];
            float turn = Mathf.Atan2(x, y) / (2 * Mathf.PI); if (turn < 0) turn += 1;
            return first + Mathf.Min(Rings[ring] - 1, (int)(turn * Rings[ring]));
        }

        /// <summary>The title and the hovered command's detail sit in the centre; each command in its ring cell.</summary>
        internal void Draw(string title, string[] labels, string[] details)
        {
            int hovered = Hovered(), index = 0;
            float cx = Screen.width / 2f, cy = Screen.height / 2f;
            GUI.Box(new Rect(cx - Center, cy - 24, Center * 2, 48), title + "\n" +
                (hovered >= 0 && hovered < labels.Length ? labels[hovered] + ": " + details[hovered] : hovered == -2 ? "Settings" : ""));
            for (int ring = 0; ring < Rings.Length; ring++)
                for (int slot = 0; slot < Rings[ring] && index < labels.Length; slot++, index++)
                {
                    float angle = (slot + .5f) / Rings[ring] * 2 * Mathf.PI;
                    float radius = Center + RingWidth * (ring + .5f);
                    float x = cx + Mathf.Sin(angle) * radius, y = cy - Mathf.Cos(angle) * radius;
                    GUI.Box(new Rect(x - 42, y - 14, 84, 28), index == hovered ? "> " + labels[index] : labels[index]);
                }
        }
    }
}
