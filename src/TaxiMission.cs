/*
 * Runs one taxi mission as a state machine of five states: waiting for the next customer, offering
 * a customer, customer waiting for pickup, customer in car, and showing a review. CreateNew builds
 * the component and its collaborators, and StartMission cold-initializes the current state and
 * starts a per-frame update coroutine, which in turn starts a navigation coroutine that redraws
 * the route every 0.3 seconds. Some transitions are driven per frame by the distance and speed of
 * the car; others come from outside through AcceptCustomer, RejectCustomer, CancelWaitingCustomer,
 * KickOutCustomer and OnReviewClosed. All of them go through SetState and SetScore, which raise
 * change events. Customers and destinations are found by searching the road network from the car
 * to a pedestrian next to a road, and from there to a person hub 100 m to 10 km away. Saving
 * stores the score, a state tag and the customer data, and loading rebuilds the customer through
 * LateOnAfterDeserialize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Saved under the key "taxi_mission"; only Score and State go into saved data, and everything
/// marked NonSerialized below is set again through CreateNew.
/// </summary>
public class TaxiMission : MonoBehaviour, IPersistentDataContainer {
    /// <summary>
    /// Collaborators assigned only in CreateNew; every update, navigation and search method below
    /// reads them.
    /// </summary>
    [NonSerialized] private PersonsManager personsManager;
    [NonSerialized] private HorizontalNavigation horizontalNavigation;
    [NonSerialized] private Network network;
    [NonSerialized] private PersonHubGroup personHubGroup;
    [NonSerialized] private VisualMark visualMark;

    [NonSerialized] private Coroutine missionUpdateCoroutine;
    /// <summary>
    /// Handle kept so StopShowingNavigation can stop the navigation cycle started in
    /// StartShowingNavigation.
    /// </summary>
    [NonSerialized] private Coroutine navigationUpdateCoroutine;

    /// <summary>
    /// Bounds on how far, by road, a destination may be from the customer: GetCustomerDestination
    /// skips vertices closer than 100 m and stops searching once the last visited vertex lies
    /// beyond 10 km.
    /// </summary>
    private static readonly Distance MaximumOfferDistance = Distance.FromKilometers(10f);
    private static readonly Distance MinimumOfferDistance = Distance.FromMeters(100f);

    /// <summary>
    /// Pickup and drop-off both need the car within 15 world units of the target and a Rigidbody
    /// speed of at most 0.01 units per second, which in practice means the car has come to a stop.
    /// </summary>
    private const float MaximumCarDistance = 15f;
    private const float MaximumCarSpeed = 0.01f;
    /// <summary>
    /// Seconds; used by GetWaitTime as the mean and the clamp bounds of the pause between offers.
    /// </summary>
    private const float MeanWaitTimeForCustomer = 5f;
    private const float MinWaitTimeForCustomer = 2;
    private const float MaxWaitTimeForCustomer = 10;
    private const float SecondsBetweenNavigationUpdates = 0.3f;
    
    /// <summary>
    /// A kicked-out customer is placed 3 units to the car's right and given the car's velocity plus
    /// 6 units per second toward that side.
    /// </summary>
    private const float KickOutDistance = 3f;
    private const float KickOutVelocity = 6f;

    [field: NonSerialized] public Car TaxiCar { get; private set; }

    /// <summary>
    /// Handlers receive the old value first and the new value second; on StartMission the old state
    /// is null.
    /// </summary>
    public event Action<ITaxiMissionState, ITaxiMissionState> OnStateChange;
    public event Action<MissionScore, MissionScore> OnScoreChange;
    /// <summary>
    /// Raised with null when the car is not on a road, so listeners can hide the distance.
    /// </summary>
    public event Action<Distance?> OnDistanceToCustomerUpdate;
    public event Action<Distance?> OnDistanceToDestinationUpdate;

    /// <summary>
    /// Creates a separate GameObject for the mission, subscribes to the car's fines and creates a
    /// hidden visual mark under it; the mission does not run until StartMission is called.
    /// </summary>
    public static TaxiMission CreateNew(Car taxiCar, PersonsManager personsManager,
            HorizontalNavigation horizontalNavigation, Network network, PersonHubGroup personHubGroup) {
        GameObject gameObject = new GameObject("Taxi Mission");
        TaxiMission taxiMission = gameObject.AddComponent<TaxiMission>();

        taxiMission.TaxiCar = taxiCar;
        // Fines are handled in every state, not only while a customer is involved.
        taxiCar.OnFineReceived += taxiMission.HandleFineReceived;
        taxiMission.personsManager = personsManager;
        taxiMission.horizontalNavigation = horizontalNavigation;
        taxiMission.network = network;
        taxiMission.personHubGroup = personHubGroup;
        taxiMission.visualMark = VisualMark.CreateNew(gameObject.transform);
        taxiMission.visualMark.Hide();
        return taxiMission;
    }

    /// <summary>
    /// ColdInitialize reapplies the side effects of the current state, such as pausing the customer
    /// and showing the mark, which matters when State was set by SetPersistentData rather than by a
    /// transition.
    /// </summary>
    public void StartMission() {
        State.ColdInitialize(this);
        OnStateChange(null, State);
        missionUpdateCoroutine = StartCoroutine(MissionUpdateCoroutine());
    }

    /// <summary>
    /// Begins at zero money, zero stars and zero reviews unless a save is loaded.
    /// </summary>
    [field: SerializeField] public MissionScore Score { get; private set; } = MissionScore.Empty;

    [field: SerializeField] public ITaxiMissionState State { get; private set; } = new WaitingForNextCustomer();

    // ----- Handling Events -----
    
    private void HandleFineReceived(Car.Fine fine) {
        // Every fine lowers the money first, whatever the state is.
        SetScore(Score.WithFine(fine));

        // When a fine arrives and the offered or waiting customer's person is dead, the offer or
        // the pickup is dropped and the mission goes back to waiting for the next customer.
        if (State is OfferingNewCustomer offeringNewCustomer && offeringNewCustomer.OfferedCustomer.Person.IsDead) {
            RejectCustomer();
        } else if (State is CustomerWaiting customerWaiting && customerWaiting.Customer.Person.IsDead) {
            CancelWaitingCustomer();
        }
    }
    
    // ----- Updating -----

    private IEnumerator MissionUpdateCoroutine() {
        // The navigation cycle runs as its own coroutine alongside this loop.
        StartShowingNavigation();

        // OfferingNewCustomer and ShowingReview have no case here, so in those states the loop
        // only yields each frame until an outside call changes the state.
        while (true) {
            switch (State) {
                case WaitingForNextCustomer: {
                    // Pauses for a random time and then runs TryChooseCustomer to completion; if
                    // no customer is found, the state stays WaitingForNextCustomer and the next
                    // pass pauses again.
                    yield return new WaitForSeconds(GetWaitTime());
                    yield return StartCoroutine(TryChooseCustomer());
                    break;
                }
                case CustomerWaiting customerWaiting: {
                    HandleCustomerWaiting(customerWaiting);
                    break;
                }
                case CustomerInCar customerInCar: {
                    HandleCustomerInCar(customerInCar);
                    break;
                }
            }

            // Yields one frame per pass, so the customer handlers run once per frame and can use
            // Time.deltaTime.
            yield return null;
        }
    }

    /// <summary>
    /// Waits between offers follow an exponential distribution with a mean of 5 seconds, bounded to
    /// 2 to 10 seconds.
    /// </summary>
    private float GetWaitTime() => MathUtils.ExponentialDistribution(1 / MeanWaitTimeForCustomer, MinWaitTimeForCustomer, MaxWaitTimeForCustomer);

    /// <summary>
    /// The event fires before State is assigned, so handlers that read State during the event still
    /// see the old state.
    /// </summary>
    private void SetState(ITaxiMissionState newState) {
        Debug.Log($"Mission state changed from {State.GetType().Name} to {newState.GetType().Name}.");
        OnStateChange(State, newState);
        State = newState;
    }

    /// <summary>
    /// As with SetState, listeners are notified before the new score is stored.
    /// </summary>
    private void SetScore(MissionScore newScore) {
        OnScoreChange(Score, newScore);
        Score = newScore;
    }

    // ----- Navigation Update -----

    private void StartShowingNavigation() {
        navigationUpdateCoroutine = StartCoroutine(NavigationUpdateCycle());
    }

    private void StopShowingNavigation() {
        StopCoroutine(navigationUpdateCoroutine);
    }

    // ----- Waiting For Next Customer -----

    private IEnumerator TryChooseCustomer() {
        // When GetRandomPotentialCustomer sets repeatImmediately, a hub has just cached its road
        // access, and another attempt starts at once within the same frame without yielding.
        bool repeatImmediately;
        do {
            TaxiCustomer taxiCustomer = GetRandomPotentialCustomer(out Distance customerDistance,
                    out Distance travelDistance, out repeatImmediately);
            if (!repeatImmediately) {
                // Without a usable, living customer the loop ends with no state change.
                if (taxiCustomer == null || taxiCustomer.Person == null || taxiCustomer.Person.IsDead) {
                    break;
                }

                OfferingNewCustomer offeringNewCustomer =
                        new OfferingNewCustomer(taxiCustomer, customerDistance, travelDistance);
                // Claims the pedestrian and stops it before the offer is published, matching what
                // OfferingNewCustomer.ColdInitialize does after a load.
                taxiCustomer.Person.OwnedByTaxiMission = true;
                taxiCustomer.Person.PauseWalking();

                SetState(offeringNewCustomer);

                // repeatImmediately is false here, so after this one-frame yield the loop ends and
                // control returns to MissionUpdateCoroutine.
                yield return null;
            }
        } while (repeatImmediately);
    }

    // ----- Offering New Customer -----

    public void AcceptCustomer() {
        // Throws unless a customer is being offered; otherwise it moves to pickup and makes the
        // mark follow the person.
        if (State is not OfferingNewCustomer { OfferedCustomer: var taxiCustomer })
            throw new InvalidOperationException("Was not offering a customer.");

        SetState(new CustomerWaiting(taxiCustomer));
        visualMark.Follow(taxiCustomer.Person.transform);
        visualMark.Show();
    }

    /// <summary>
    /// Throws unless a customer is being offered. The person is handed back to normal walking only
    /// if it still exists and is alive, but the customer's resources are released in every case.
    /// </summary>
    public void RejectCustomer() {
        if (State is not OfferingNewCustomer { OfferedCustomer: var customer })
            throw new InvalidOperationException("Was not offering a customer.");
        
        Person person = customer.Person;
        if (person != null && !person.IsDead) {
            person.OwnedByTaxiMission = false;
            person.ResumeWalking();
        }
        customer.DestroyResources();
        
        SetState(new WaitingForNextCustomer());
    }

    // ----- Customer Waiting -----

    private void HandleCustomerWaiting(CustomerWaiting customerWaiting) {
        // Runs every frame while the customer waits and adds the frame time to the waiting
        // experience. Example: with the car 12 units away at speed 0.005 the pickup happens; at
        // speed 0.5 the customer keeps waiting.
        TaxiCustomer taxiCustomer = customerWaiting.Customer;
        taxiCustomer.UpdateWaitingExperience(Time.deltaTime);
        
        if (GetDistanceFromCar(taxiCustomer.Person.transform.position) <= MaximumCarDistance && GetCarSpeed() <= MaximumCarSpeed) {
            // The person is hidden by deactivating it, and the mark stops tracking the person and
            // moves to the destination vertex.
            taxiCustomer.Person.gameObject.SetActive(false);
            visualMark.SetPosition(taxiCustomer.TaxiDestination.GetPosition());
            visualMark.Show();
            SetState(new CustomerInCar(taxiCustomer));
        }
    }
    
    /// <summary>
    /// Unlike AcceptCustomer and RejectCustomer, this returns silently when no customer is waiting,
    /// which lets HandleFineReceived and outside callers use it in any state.
    /// </summary>
    public void CancelWaitingCustomer() {
        if (State is not CustomerWaiting { Customer: var taxiCustomer })
            return;

        Person person = taxiCustomer.Person;
        if (person != null && !person.IsDead) {
            person.OwnedByTaxiMission = false;
            person.ResumeWalking();
        }
        taxiCustomer.DestroyResources();

        visualMark.Hide();
        // Undoes the Follow set up by AcceptCustomer or by CustomerWaiting.ColdInitialize.
        visualMark.ResetParent();

        SetState(new WaitingForNextCustomer());
    }

    /// <summary>
    /// Only acts while a customer is in the car, and gives no review and no score change.
    /// </summary>
    public void KickOutCustomer() {
        if (State is not CustomerInCar { Customer: var taxiCustomer })
            return;
        
        taxiCustomer.Person.OwnedByTaxiMission = false;
        taxiCustomer.Person.StartUsingPhysics();
        // Position, rotation and velocity are set before the person is reactivated, so it appears
        // at the kick-out point already moving; StartUsingPhysics comes first so that the
        // Rigidbody velocity is applied.
        taxiCustomer.Person.transform.position = TaxiCar.transform.position + KickOutDistance * TaxiCar.transform.right;
        taxiCustomer.Person.transform.eulerAngles = new Vector3(70, 0, 70);
        taxiCustomer.Person.Rigidbody.velocity = TaxiCar.Rigidbody.velocity + KickOutVelocity * TaxiCar.transform.right;
        taxiCustomer.Person.gameObject.SetActive(true);
        taxiCustomer.Person.StartDying();
        taxiCustomer.DestroyResources();
        
        visualMark.Hide();

        SetState(new WaitingForNextCustomer());
    }

    // ----- Customer In Car -----

    private void HandleCustomerInCar(CustomerInCar customerInCar) {
        // Runs every frame during the ride; the drop-off uses the same 15-unit and 0.01 speed
        // limits as pickup, measured against the destination vertex.
        TaxiCustomer taxiCustomer = customerInCar.Customer;
        taxiCustomer.UpdateDriveExperience(Time.deltaTime);
        
        if (GetDistanceFromCar(taxiCustomer.TaxiDestination.GetPosition()) <= MaximumCarDistance && GetCarSpeed() <= MaximumCarSpeed) {
            visualMark.Hide();
            // The review is taken before DestroyResources releases the customer's resources, and
            // it is added to the score before the state changes.
            TaxiCustomer.CustomerReview customerReview = taxiCustomer.GetCustomerReview();
            SetScore(Score.WithNewReview(customerReview));
            Person taxiCustomerPerson = taxiCustomer.Person;
            
            // The person reappears at the drop point, which is the road access position of the
            // chosen hub, and walks on to the hub itself.
            taxiCustomerPerson.transform.position = taxiCustomer.DropPoint;
            taxiCustomerPerson.OwnedByTaxiMission = false;
            taxiCustomerPerson.gameObject.SetActive(true);
            taxiCustomerPerson.WalkTo(taxiCustomer.FinalDestination);
            taxiCustomer.DestroyResources();
            
            // The mission stays in ShowingReview until OnReviewClosed is called.
            SetState(new ShowingReview(customerReview));
        }
    }

    // ----- Showing Review -----

    public void OnReviewClosed() {
        // Throws unless a review is showing.
        if (State is not ShowingReview)
            throw new InvalidOperationException("Was not showing a review");
        
        SetState(new WaitingForNextCustomer());
    }

    // ----- Helper Methods -----

    private float GetDistanceFromCar(Vector3 position) => (position - TaxiCar.transform.position).magnitude;

    /// <summary>
    /// Speed in units per second, compared with MaximumCarSpeed.
    /// </summary>
    private float GetCarSpeed() => TaxiCar.Rigidbody.velocity.magnitude;

    // ----- Navigation To Customer / Destination -----

    private IEnumerator NavigationUpdateCycle() {
        // Every 0.3 seconds the navigation points are cleared and a route is added only while a
        // customer waits or rides; Show is called in every state, so in the other states an empty
        // navigation is shown.
        while (true) {
            horizontalNavigation.ResetPoints();
            switch (State) {
                case CustomerWaiting customerWaiting: {
                    NavigationToCustomerUpdate(customerWaiting);
                    break;
                }
                case CustomerInCar customerInCar: {
                    NavigationToDestinationUpdate(customerInCar);
                    break;
                }
            }

            horizontalNavigation.Show();
            yield return new WaitForSeconds(SecondsBetweenNavigationUpdates);
        }
    }

    /// <summary>
    /// Plans from the car to the waiting customer. If the car is off any road, the distance is
    /// reported as null. If the person has no adjacent road or no route is found, nothing is
    /// reported, so listeners keep the last distance.
    /// </summary>
    private void NavigationToCustomerUpdate(CustomerWaiting customerWaiting) {
        if (!GetCarPosition(out RoadHolder carRoad, out NetworkSearch.PointInNetwork? carPosition,
                    out NetworkSearch.OrientedVertex searchStart)) {
            OnDistanceToCustomerUpdate?.Invoke(null);
            return;
        }
        if (!GetPersonPosition(customerWaiting.Customer.Person,
                    out NetworkSearch.PointInNetwork customerPosition, out LinearNetworkElement customerRoad)) {
            return;
        }

        NetworkSearch.FoundVertex customerVertex = SearchForCustomer(searchStart, customerPosition, customerRoad,
                out NetworkSearch.Vertex carContinuation);
        if (customerVertex == null) {
            return;
        }

        // The route runs from the car's projected point on its road to the person's projected
        // point on theirs, and its length in units is converted to a Distance.
        NetworkSearch.Route route = NetworkSearch.ReconstructRoute(searchStart, customerVertex, carPosition,
                customerPosition);
        OnDistanceToCustomerUpdate?.Invoke(Distance.FromUnits(route.GetDistance()));
        horizontalNavigation.AddRoute(route, 50);
    }

    /// <summary>
    /// Plans from the car to the customer's destination vertex; off-road cars report null, while a
    /// failed search reports nothing.
    /// </summary>
    private void NavigationToDestinationUpdate(CustomerInCar customerInCar) {
        if (!GetCarPosition(out RoadHolder carRoad, out NetworkSearch.PointInNetwork? carPosition,
                    out NetworkSearch.OrientedVertex searchStart)) {
            OnDistanceToDestinationUpdate?.Invoke(null);
            return;
        }

        TaxiCustomer taxiCustomer = customerInCar.Customer;
        NetworkSearch networkSearch = new NetworkSearch();
        NetworkSearch.FoundVertex taxiDestinationFoundVertex = networkSearch.Search(
                searchStart, taxiCustomer.TaxiDestination, new NetworkSearch.SearchWithoutTurning());
        if (taxiDestinationFoundVertex == null) {
            return;
        }

        // No end point is passed, so the route ends at the destination vertex itself.
        NetworkSearch.Route route =
                NetworkSearch.ReconstructRoute(searchStart, taxiDestinationFoundVertex, carPosition);
        OnDistanceToDestinationUpdate?.Invoke(Distance.FromUnits(route.GetDistance()));
        horizontalNavigation.AddRoute(route, 50);
    }

    // ----- Choosing Random Customer ------

    private TaxiCustomer GetRandomPotentialCustomer(out Distance distanceFromCar, out Distance travelDistance,
            out bool frameSkip) {
        // Returns the first randomly drawn pedestrian for whom the car's position, the
        // pedestrian's road position, a route from the car and a destination can all be found.
        // Otherwise it returns null with both distances at their defaults.
        frameSkip = false;
        
        // Only pedestrians next to a road are candidates; the list is built once per call.
        var potentialPersons = personsManager.Persons.Where(person => person.IsNextToRoad()).ToList();
        while (potentialPersons.Count > 0) {
            Person person = MathUtils.RandomItem(potentialPersons);
            // Draws without replacement, so each pedestrian is tried at most once per call and the
            // loop ends when the list is empty.
            potentialPersons.Remove(person);

            if (person == null || !person.IsNextToRoad()
                    || !GetCarPosition(out _, out NetworkSearch.PointInNetwork? carPosition,
                            out NetworkSearch.OrientedVertex searchStart)
                    || !GetPersonPosition(person, out NetworkSearch.PointInNetwork customerPosition,
                            out LinearNetworkElement customerRoad)) continue;

            NetworkSearch.FoundVertex customerFoundVertex = SearchForCustomer(
                    searchStart, customerPosition, customerRoad, out NetworkSearch.Vertex carContinuation);

            if (customerFoundVertex == null) continue;
            if (!GetCustomerDestination(carContinuation, out NetworkSearch.FoundVertex taxiDestination,
                        out Vector3 dropPoint, out PersonHub finalDestination, out frameSkip)) continue;
            // A hub has just cached its road access, so the whole choice is abandoned and the
            // caller is asked to try again.
            if (frameSkip) {
                distanceFromCar = default;
                travelDistance = default;
                return null;
            }

            // distanceFromCar runs from the car's point to the pedestrian's point. travelDistance
            // starts at the pedestrian's point and continues through carContinuation to the
            // destination.
            distanceFromCar = Distance.FromUnits(NetworkSearch.GetRouteDistance(searchStart, customerFoundVertex,
                    carPosition, customerPosition));
            travelDistance = Distance.FromUnits(NetworkSearch.GetRouteDistance(
                    carContinuation, taxiDestination, customerPosition, null));
            TaxiCustomer.CustomerCredentials customerCredentials = TaxiCustomer.CustomerCredentials.GenerateRandom();
            return new TaxiCustomer(person, TaxiCar, customerCredentials, 
                    taxiDestination.Vertex, dropPoint, finalDestination.Position, 
                    distanceFromCar, travelDistance);
        }

        distanceFromCar = default;
        travelDistance = default;
        return null;
    }

    /// <summary>
    /// Searches from the car's start vertex, without turning, for either anchor of the spline
    /// segment next to the customer on the customer's road. carContinuation is the other anchor of
    /// that segment: if the car reaches the customer through anchor A, the trip continues toward
    /// anchor B, past the customer.
    /// </summary>
    private NetworkSearch.FoundVertex SearchForCustomer(NetworkSearch.Vertex startVertex,
            NetworkSearch.PointInNetwork customerPosition, LinearNetworkElement customerRoad,
            out NetworkSearch.Vertex carContinuation) {
        NetworkElement.AnchorID customerAnchorA =
                customerRoad.GetAnchorUid(customerPosition.SplineSegment.StartAnchorNumber);
        NetworkElement.AnchorID customerAnchorB =
                customerRoad.GetAnchorUid(customerPosition.SplineSegment.EndAnchorNumber);
        
        NetworkSearch networkSearch = new NetworkSearch();
        NetworkSearch.FoundVertex customerFoundVertex = networkSearch.Search(startVertex,
                foundVertex => foundVertex.Element.Equals(customerRoad) && 
                        (foundVertex.AnchorUid == customerAnchorA 
                                || foundVertex.AnchorUid == customerAnchorB),
                new NetworkSearch.SearchWithoutTurning());
        if (customerFoundVertex == null) {
            carContinuation = null;
            return null;
        }

        carContinuation = new NetworkSearch.Vertex(customerRoad, 
                customerFoundVertex.AnchorUid == customerAnchorA ? customerAnchorB : customerAnchorA);
        return customerFoundVertex;
    }

    /// <summary>
    /// Finds the road hosting the car and works in that road's local space: the car's position and
    /// its forward direction, flattened to 2D, are matched to the closest spline point and heading.
    /// The search starts at the anchor the car is moving toward. Returns false, with null outputs,
    /// when no road hosts the car.
    /// </summary>
    private bool GetCarPosition(out RoadHolder road, out NetworkSearch.PointInNetwork? carPosition,
            out NetworkSearch.OrientedVertex searchStart) {
        road = TaxiCar.OldestHostOfType<RoadHolder>();
        if (road == null) {
            carPosition = null;
            searchStart = null;
            return false;
        }

        LinearNetworkElement carRoadElement = road.Element.Path;
        Vector3 localPosition = road.transform.InverseTransformPoint(TaxiCar.transform.position);
        Vector2 localDirection = road.transform.InverseTransformVector(TaxiCar.transform.forward).ToVector2();
        BezierSpline.PositionOrientation positionOrientation = 
                carRoadElement.Spline.ClosestPositionAndOrientationAt(localPosition, localDirection, 0.8f);
        NetworkElement.AnchorID forwardAnchorUid = carRoadElement.GetAnchorUid(positionOrientation.ForwardAnchor());

        searchStart = new NetworkSearch.OrientedVertex(carRoadElement, forwardAnchorUid, 
                positionOrientation.GetDirection());
        carPosition = new NetworkSearch.PointInNetwork(carRoadElement, 
                positionOrientation.Position.Segment, positionOrientation.Position.LocalT);
        return true;
    }

    /// <summary>
    /// Projects the person onto the closest point of its adjacent road's spline; returns false when
    /// the person has no adjacent road.
    /// </summary>
    private bool GetPersonPosition(Person person, 
            out NetworkSearch.PointInNetwork customerPosition, out LinearNetworkElement customerRoad) {
        RoadHolder customerRoadHolder = person.GetAdjacentRoad();
        if (customerRoadHolder == null) {
            customerPosition = default;
            customerRoad = null;
            return false;
        }
        customerRoad = customerRoadHolder.Element.Path;
        Vector3 localPositionAtPerson = 
                customerRoadHolder.transform.InverseTransformPoint(person.transform.position);
        BezierSpline.SampledPoint sampledPointAtPerson = customerRoad.Spline.PointClosestTo(localPositionAtPerson, 0.8f);
        customerPosition = new NetworkSearch.PointInNetwork(customerRoad, sampledPointAtPerson.Segment,
                sampledPointAtPerson.LocalT);
        return true;
    }

    /// <summary>
    /// Returns false when there are no hubs or no reachable hub lies in range. Hubs cache their
    /// road access lazily, one per call: the first uncached hub is cached and the method returns
    /// true with frameSkip set. With three uncached hubs, the first three calls only cache.
    /// </summary>
    private bool GetCustomerDestination(NetworkSearch.Vertex positionAtCustomer, 
            out NetworkSearch.FoundVertex taxiDestination, out Vector3 dropPoint, 
            out PersonHub finalDestination, out bool frameSkip) {
        taxiDestination = null;
        dropPoint = default;
        finalDestination = null;
        frameSkip = false;

        if (personHubGroup.Members.Count == 0) return false;
        foreach (PersonHubHolder holder in personHubGroup.Members) {
            PersonHub hub = holder.Element;
            if (!hub.SearchedNearestRoadAccess) {
                hub.CacheNearestRoadAccess();
                frameSkip = true;
                return true;
            }
        }

        // Only hubs that found a road access can be destinations; their road vertices are compared
        // without direction.
        List<PersonHub> possibleHubs = personHubGroup.Members.Select(holder => holder.Element)
                .Where(hub => hub.NearestRoadAccess != null).ToList();
        HashSet<NetworkSearch.Vertex> possibleDestinations = 
                possibleHubs.Select(hub => hub.RoadVertexNextToRoadAccess()).ToHashSet();
        List<NetworkSearch.FoundVertex> foundDestinations = new List<NetworkSearch.FoundVertex>();
        
        NetworkSearch networkSearch = new NetworkSearch();
        Distance lastDistance = Distance.Zero;
        // Each visited vertex at least 100 m from the customer whose undirected form is a hub
        // vertex is recorded, and the search stops once the last visited distance exceeds 10 km.
        // Example: a hub vertex 50 m away is skipped, while one 2 km away is recorded.
        networkSearch.Search(positionAtCustomer, 
                foundVertex => {
                    if (foundVertex.Distance >= MinimumOfferDistance.Units && possibleDestinations
                            .Contains(foundVertex.Vertex.WithoutDirection())) {
                        foundDestinations.Add(foundVertex);
                    }
                    
                    lastDistance = Distance.FromUnits(foundVertex.Distance);
                }, 
                () => lastDistance > MaximumOfferDistance,
                new NetworkSearch.SearchWithoutTurning());
        if (foundDestinations.Count == 0) {
            return false;
        }
        // Picks one recorded vertex at random and maps it back to its hub by comparing vertices
        // without orientation.
        NetworkSearch.FoundVertex chosenDestination = MathUtils.RandomItem(foundDestinations);
        PersonHub chosenHub = possibleHubs.FirstOrDefault(hub => 
                hub.RoadVertexNextToRoadAccess().EqualsWithoutOrientation(chosenDestination)) 
                ?? throw new ArgumentException("Impossible exception.");
        taxiDestination = chosenDestination;
        dropPoint = chosenHub.RoadAccessPosition();
        finalDestination = chosenHub;
        return true;
    }
    
    // ----- Persistent Data -----

    IPersistentData IPersistentDataContainer.GetPersistentData() {
        // Saves the current score and state; the state adds its own tag and any customer data.
        return new TaxiMissionData(Score, State);
    }

    void IPersistentDataContainer.SetPersistentData(IPersistentData loadedData) {
        // Score and State are assigned directly, so no change events are raised and no state side
        // effects are applied here.
        TaxiMissionData data = (TaxiMissionData)loadedData;
        
        Score = data.Score;
        State = data.GetState(this);
    }

    Type IPersistentDataContainer.GetDataType() => typeof(TaxiMissionData);
    string IPersistentDataContainer.GetUniqueName() => "taxi_mission";
    
    [Serializable]
    public class TaxiMissionData : IPersistentData {
        public MissionScore Score;

        public enum StateEnum { WaitingForNextCustomer, OfferingNewCustomer, CustomerWaiting, CustomerInCar, ShowingReview }

        public StateEnum StateType;

        public WaitingForNextCustomer WaitingForNextCustomer;
        public OfferingNewCustomer OfferingNewCustomer;
        public CustomerWaiting CustomerWaiting;
        public CustomerInCar CustomerInCar;
        public ShowingReview ShowingReview;

        public TaxiCustomerData CustomerData;

        public TaxiMissionData(MissionScore score, ITaxiMissionState state) {
            Score = score;
            SetState(state);
        }

        /// <summary>
        /// Puts the state into its matching field, then lets the state write StateType and its
        /// customer data.
        /// </summary>
        private void SetState(ITaxiMissionState state) {
            switch (state) {
                case WaitingForNextCustomer waitingState: {
                    WaitingForNextCustomer = waitingState;
                    break;
                }
                case OfferingNewCustomer offeringState: {
                    OfferingNewCustomer = offeringState;
                    break;
                }
                case CustomerWaiting waitingState: {
                    CustomerWaiting = waitingState;
                    break;
                }
                case CustomerInCar inCarState: {
                    CustomerInCar = inCarState;
                    break;
                }
                case ShowingReview reviewState: {
                    ShowingReview = reviewState;
                    break;
                }
            }
            state.GetPersistentData(this);
        }

        /// <summary>
        /// Selects the field named by StateType, then has the state rebuild its non-serialized
        /// parts from this data and the mission.
        /// </summary>
        public ITaxiMissionState GetState(TaxiMission mission) {
            ITaxiMissionState state;
            if (StateType == StateEnum.WaitingForNextCustomer) {
                state = WaitingForNextCustomer;
            } else if (StateType == StateEnum.OfferingNewCustomer) {
                state = OfferingNewCustomer;
            } else if (StateType == StateEnum.CustomerWaiting) {
                state = CustomerWaiting;
            } else if (StateType == StateEnum.CustomerInCar) {
                state = CustomerInCar;
            } else if (StateType == StateEnum.ShowingReview) {
                state = ShowingReview;
            } else {
                throw new InvalidOperationException("Impossible exception.");
            }
            
            state.LateOnAfterDeserialize(this, mission);
            return state;
        }
    }

    [Serializable]
    public struct MissionScore {
        [field: SerializeField] public SerializableDecimal Money { get; private set; }
        [field: SerializeField] public float Stars { get; private set; }
        [field: SerializeField] public int NumberOfReviews { get; private set; }

        public static MissionScore Empty = new MissionScore(decimal.Zero, 0, 0);

        public MissionScore(decimal money, float stars, int numberOfReviews) {
            Money = money;
            Stars = stars;
            NumberOfReviews = numberOfReviews;
        }

        /// <summary>
        /// Adds the fare and the tip to the money and folds the new stars into a running mean.
        /// Example: 4.0 stars over 3 reviews plus a 5-star review gives (12 + 5) / 4 = 4.25 over 4
        /// reviews; the first review gives exactly its own stars.
        /// </summary>
        public MissionScore WithNewReview(TaxiCustomer.CustomerReview review) {
            return new MissionScore(Money.Value + review.Money.Value + review.Tip.Value, 
                    (Stars * NumberOfReviews + review.Stars) / (NumberOfReviews + 1), NumberOfReviews + 1);
        }

        /// <summary>
        /// Subtracts the fine from the money without a floor, so money can go negative; stars and
        /// the review count are unchanged.
        /// </summary>
        public MissionScore WithFine(Car.Fine fine) {
            return new MissionScore(Money.Value - fine.Amount, Stars, NumberOfReviews);
        }
    }

    [Serializable]
    public sealed class WaitingForNextCustomer : ITaxiMissionState {
        public void ColdInitialize(TaxiMission mission) { }

        public void GetPersistentData(TaxiMissionData data) {
            data.StateType = TaxiMissionData.StateEnum.WaitingForNextCustomer;
        }

        public void LateOnAfterDeserialize(TaxiMissionData data, TaxiMission mission) { }
    }

    [Serializable]
    public sealed class OfferingNewCustomer : ITaxiMissionState {
        [field: NonSerialized] public TaxiCustomer OfferedCustomer { get; private set; }
        [field: SerializeField] public Distance CustomerDistance { get; private set; }
        [field: SerializeField] public Distance TravelDistance { get; private set; }

        public OfferingNewCustomer(TaxiCustomer offeredCustomer, Distance customerDistance, Distance travelDistance) {
            OfferedCustomer = offeredCustomer;
            CustomerDistance = customerDistance;
            TravelDistance = travelDistance;
        }

        /// <summary>
        /// Reapplies the claim on the pedestrian and its paused walking, as TryChooseCustomer does
        /// when the offer is made.
        /// </summary>
        public void ColdInitialize(TaxiMission mission) {
            OfferedCustomer.Person.OwnedByTaxiMission = true;
            OfferedCustomer.Person.PauseWalking();
        }

        /// <summary>
        /// Rebuilds the customer from saved data using the mission's network, car and persons
        /// manager; this must run before ColdInitialize, which reads OfferedCustomer.Person.
        /// </summary>
        public void LateOnAfterDeserialize(TaxiMissionData data, TaxiMission mission) {
            OfferedCustomer = new TaxiCustomer(data.CustomerData, mission.network, mission.TaxiCar,
                    mission.personsManager);
        }

        public void GetPersistentData(TaxiMissionData data) {
            data.StateType = TaxiMissionData.StateEnum.OfferingNewCustomer;
            data.CustomerData = OfferedCustomer.GetPersistentData();
        }
    }

    [Serializable]
    public sealed class CustomerWaiting : ITaxiMissionState {
        [field: NonSerialized] public TaxiCustomer Customer { get; private set; }

        public CustomerWaiting(TaxiCustomer customer) {
            Customer = customer;
        }

        /// <summary>
        /// Reapplies what AcceptCustomer does: claims and pauses the pedestrian and puts the mark
        /// on it.
        /// </summary>
        public void ColdInitialize(TaxiMission mission) {
            Customer.Person.OwnedByTaxiMission = true;
            Customer.Person.PauseWalking();
            mission.visualMark.Follow(Customer.Person.transform);
            mission.visualMark.Show();
        }

        public void LateOnAfterDeserialize(TaxiMissionData data, TaxiMission mission) {
            Customer = new TaxiCustomer(data.CustomerData, mission.network, mission.TaxiCar, mission.personsManager);
        }

        public void GetPersistentData(TaxiMissionData data) {
            data.StateType = TaxiMissionData.StateEnum.CustomerWaiting;
            data.CustomerData = Customer.GetPersistentData();
        }
    }

    [Serializable]
    public sealed class CustomerInCar : ITaxiMissionState {
        [field: NonSerialized] public TaxiCustomer Customer { get; private set; }

        public CustomerInCar(TaxiCustomer customer) {
            Customer = customer;
        }

        /// <summary>
        /// Reapplies the pickup: the pedestrian is claimed, paused and hidden, and the mark moves
        /// to the destination vertex.
        /// </summary>
        public void ColdInitialize(TaxiMission mission) {
            Customer.Person.OwnedByTaxiMission = true;
            Customer.Person.PauseWalking();
            Customer.Person.gameObject.SetActive(false);
            mission.visualMark.SetPosition(Customer.TaxiDestination.GetPosition());
            mission.visualMark.Show();
        }

        public void LateOnAfterDeserialize(TaxiMissionData data, TaxiMission mission) {
            Customer = new TaxiCustomer(data.CustomerData, mission.network, mission.TaxiCar, mission.personsManager);
        }

        public void GetPersistentData(TaxiMissionData data) {
            data.StateType = TaxiMissionData.StateEnum.CustomerInCar;
            data.CustomerData = Customer.GetPersistentData();
        }
    }

    [Serializable]
    public sealed class ShowingReview : ITaxiMissionState {
        [field: SerializeField] public TaxiCustomer.CustomerReview Review { get; private set; }

        public ShowingReview(TaxiCustomer.CustomerReview review) {
            Review = review;
        }

        public void ColdInitialize(TaxiMission mission) { }

        public void LateOnAfterDeserialize(TaxiMissionData data, TaxiMission mission) { }

        public void GetPersistentData(TaxiMissionData data) {
            data.StateType = TaxiMissionData.StateEnum.ShowingReview;
        }
    }

    /// <summary>
    /// ColdInitialize is called by StartMission, LateOnAfterDeserialize by TaxiMissionData.GetState
    /// during loading, and GetPersistentData by TaxiMissionData.SetState during saving.
    /// </summary>
    public interface ITaxiMissionState {
        void ColdInitialize(TaxiMission mission);
        void LateOnAfterDeserialize(TaxiMissionData data, TaxiMission mission);
        void GetPersistentData(TaxiMissionData data);
    }
}
