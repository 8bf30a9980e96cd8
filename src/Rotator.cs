using UnityEngine;

public class Rotator : MonoBehaviour
{
    public float speed;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // Speed is in degrees per second around world-up. Scaling by deltaTime keeps it
        // independent of frame rate.
        transform.Rotate(Vector3.up * speed * Time.deltaTime);
    }
}
