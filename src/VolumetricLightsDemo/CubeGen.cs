/*
 * Spawns a physics cube every delay seconds at this object's position, with a random size from 0.5
 * to 1.5 and a random facing. It removes this component after count + 1 cubes, so a count of 0
 * still spawns one.
 */
using UnityEngine;

namespace VolumetricLightsDemo {
    public class CubeGen : MonoBehaviour {

        public float delay = 0.1f;
        public int count;
        private float last;

        private void Update() {
            if (Time.time - last < delay)
                return;
            last = Time.time;
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.transform.position = transform.position;
            go.transform.localScale = Vector3.one * Random.Range(0.5f, 1.5f);
            go.transform.forward = Random.onUnitSphere;
            go.AddComponent<Rigidbody>();

            count--;
            if (count < 0)
                Destroy(this);
        }

    }

}
