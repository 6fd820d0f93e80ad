/*
 * Swings the Euler angles back and forth between the start angles and endAngles, eased at each
 * end. At speed 0.5, each one-way swing takes 2 seconds. Each axis lerps separately, so 350 to 10
 * turns through 180.
 */
using UnityEngine;

namespace VolumetricLightsDemo {
    public class ObjectRotate : MonoBehaviour {

        public float speed = .5f;
        public Vector3 endAngles;

        private Vector3 startAngles;

        // Use this for initialization
        void Start() {
            startAngles = transform.eulerAngles;

        }

        // Update is called once per frame
        void Update() {
            float move = Mathf.PingPong(Time.time * speed, 1.0f);
            move = Mathf.SmoothStep(0.0f, 1.0f, move);
            Vector3 angles = Vector3.Lerp(startAngles, endAngles, move);
            transform.eulerAngles = angles;
        }

    }
}
