using UnityEngine;

public class Sensor : MonoBehaviour
{
    Vector3 tempPosition;

    private GameObject agent;
    
    private Vector3 startingPosition;
    private Quaternion startingRotation;

    private float distance = Mathf.Infinity;
    // Start is called before the first frame update
    void Start()
    {
        // Store the startingPosition and startingRotation so that if the agent hits an obstacle, then send them
        // back to the starting position.
        agent = GameObject.FindGameObjectWithTag("agent");
        startingPosition = agent.transform.position;
        startingRotation = agent.transform.rotation;
        tempPosition = startingPosition;
    }

    // Update is called once per frame
    void Update()
    {
        distance = getFrontDistance();

        // If we hit something, go back to the starting position and rotation
        if (distance <= 0f || distance == Mathf.Infinity)
        {
            agent.transform.position = startingPosition;
            agent.transform.rotation = startingRotation;

        }
    }

    // Function method to return the front distance from the object to the obstacle here below.
    float getFrontDistance()
    {
        // Layer 8 is excluded from the ray so it does not hit objects on that layer; every other
        // layer can stop it.
        int layerMask = ~(1 << 8);
        RaycastHit hit;
        // The ray starts inside the object, so its scale is subtracted before calculating the distance.
        if (Physics.Raycast(transform.position, transform.TransformDirection(Vector3.forward), out hit, Mathf.Infinity, layerMask))
        {
            Debug.DrawRay(transform.position, transform.TransformDirection(Vector3.forward) * hit.distance, Color.yellow);

            // Hit distance is measured from the object's centre, so the local y scale is taken
            // off; a hit at 3.5 with scale 0.5 reports 3.0, and zero or below counts as a crash.
            return hit.distance - transform.localScale.y;
        }
        else
        {
            Debug.DrawRay(transform.position, transform.TransformDirection(Vector3.forward) * 1000, Color.white);
            return Mathf.Infinity;
        }
    }

    public float getDistance()
    {
        // If distance is negative or infinity, return 0 otherwise return distance
        if (distance <= 0 || distance == Mathf.Infinity) {
            // This overwrites the stored distance, so a later getStatus in the same frame reports
            // -1 for a value that was Infinity.
            distance = 0;
        }
        return distance;
    }

    /**
     *  0 - If the agent did not crash
     * -1 - If the agent did crash
    */
    public int getStatus()
    {
        // Only zero or negative distance counts as a crash; Infinity reports 0 unless getDistance
        // has already cleared it.
        if (distance <= 0)
        {
            return -1;
        }

        return 0;
    }

    public float getTraveledDistance()
    {
        return Vector3.Distance(startingPosition, agent.transform.position);
    }


    /// <summary>
    /// Each call moves tempPosition forward, so the result is the distance since the previous call,
    /// not since the reset.
    /// </summary>
    public float getPartialDistance()
    {
        float partialDistance = Vector3.Distance(tempPosition, agent.transform.position);
        tempPosition = agent.transform.position;
        return partialDistance;
    }
}
