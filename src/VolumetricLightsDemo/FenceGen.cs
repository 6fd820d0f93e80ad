/*
 * Places a row of 1 by 4 by 1 cubes, one every delay seconds, starting at the position recorded in
 * Start and moving by step each time. With count 3 it places four posts 2 units apart along -Z,
 * then removes this component.
 */
using UnityEngine;

namespace VolumetricLightsDemo {
    public class FenceGen : MonoBehaviour {

        public float delay = 0.1f;
        public Vector3 step = new Vector3(0, 0, -2f);
        public int count;
        private float last;
        private Vector3 pos;

        private void Start() {
            pos = transform.position;
        }

        private void Update() {
            if (Time.time - last < delay)
                return;
            last = Time.time;
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.transform.position = pos;
            pos += step;
            go.transform.localScale = new Vector3(1, 4f, 1);

            count--;
            if (count < 0)
                Destroy(this);
        }
    }
}
