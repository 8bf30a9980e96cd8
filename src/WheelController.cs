/*
 * Spins the object each frame around rotateDirection, at rotateSpeed per second, while isRotating
 * is set.
 */
using UnityEngine;

public class WheelController : MonoBehaviour
{
    public Vector3 rotateDirection;
    public float rotateSpeed;
    public bool isRotating;

    private void Update()
    {
        if (isRotating == true)
        {
            transform.Rotate(rotateDirection * rotateSpeed * Time.deltaTime);
        }
    }
}
