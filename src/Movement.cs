using UnityEngine;

public class Movement : MonoBehaviour
{
    /// <summary>
    /// Each flag acts only when it equals exactly 1; the server sets at most one of them to 1 at a
    /// time.
    /// </summary>
    public int FORWARD = 0;
    public int LEFT = 0;
    public int RIGHT = 0;
    
    public float movementSpeed = 8F;
    public float rotSpeed = 40F;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {

        if (LEFT == 1)
        {
            // Turning is scaled by frame time, so the rate is rotSpeed degrees per second whatever
            // the frame rate.
            transform.Rotate(0, Time.deltaTime * rotSpeed * -1, 0);

        }

        if (RIGHT == 1)
        {
            transform.Rotate(0, Time.deltaTime * rotSpeed, 0);
        }

        if (FORWARD == 1)
        {
            transform.position += transform.forward * Time.deltaTime * movementSpeed;
        }
    }
}
