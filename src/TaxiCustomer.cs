/*
 * Models a taxi customer and the review they leave when the ride ends. TaxiCustomer holds the
 * person, the car, the credentials and the destination. Its nested ReviewCalculator subscribes to
 * the car's fines and accumulates waiting time, driving time, fine counts and peak acceleration
 * from per-frame calls, then turns these into stars, fare, tip and a comment. TaxiCustomerData and
 * ReviewCalculatorData carry the same state to and from storage, with scene objects replaced by
 * IDs that the restoring constructor resolves through the network, and DestroyResources drops the
 * fine subscription when a customer is finished.
 */
using System;
using UnityEngine;
using Debug = UnityEngine.Debug;

[Serializable]
public class TaxiCustomerData : IPersistentData
{
    public PersonData PersonData;
    public TaxiCustomer.CustomerCredentials Credentials;
    /// <summary>
    /// The destination vertex is stored as an element ID and an anchor ID, because the vertex
    /// itself is not serialized.
    /// </summary>
    public NetworkElement.ElementID DestinationUid;
    public NetworkElement.AnchorID DestinationAnchorUid;
    public Vector3 DropPoint;
    public Vector3 FinalDestination;
    public TaxiCustomer.ReviewCalculatorData ReviewCalculatorData;

    public TaxiCustomerData(PersonData personData, TaxiCustomer.CustomerCredentials credentials, NetworkElement.ElementID destinationUid, NetworkElement.AnchorID destinationAnchorUid, Vector3 dropPoint, Vector3 finalDestination, TaxiCustomer.ReviewCalculatorData reviewCalculatorData)
    {
        this.PersonData = personData;
        this.Credentials = credentials;
        this.DestinationUid = destinationUid;
        this.DestinationAnchorUid = destinationAnchorUid;
        this.DropPoint = dropPoint;
        this.FinalDestination = finalDestination;
        this.ReviewCalculatorData = reviewCalculatorData;
    }
}

[Serializable]
public class TaxiCustomer
{
    /// <summary>
    /// Scene references are not serialized; the restoring constructor rebuilds them.
    /// </summary>
    [field: NonSerialized]
    public Person Person { get; private set; }
    
    [field: NonSerialized]
    public Car TaxiCar { get; private set; }
    
    [field: SerializeField]
    public CustomerCredentials Credentials { get; private set; }
    
    [field: NonSerialized]
    public NetworkSearch.Vertex TaxiDestination { get; private set; }
    
    [field: SerializeField]
    public Vector3 DropPoint { get; private set; }
    
    [field: SerializeField]
    public Vector3 FinalDestination { get; private set; }
    
    /// <summary>
    /// Created by both constructors; it subscribes to TaxiCar.OnFineReceived, which ties this
    /// customer to the car until DestroyResources runs.
    /// </summary>
    private ReviewCalculator reviewCalculator;

    public TaxiCustomer(Person person, Car taxiCar, CustomerCredentials credentials, NetworkSearch.Vertex taxiDestination, Vector3 dropPoint, Vector3 finalDestination, Distance distanceFromCar, Distance travelDistance)
    {
        this.Person = person;
        this.TaxiCar = taxiCar;
        this.Credentials = credentials;
        this.TaxiDestination = taxiDestination;
        this.DropPoint = dropPoint;
        this.FinalDestination = finalDestination;
        // This must come after TaxiCar is set, because the calculator subscribes to the car's fine
        // event.
        this.reviewCalculator = new ReviewCalculator(this, distanceFromCar, travelDistance);
    }

    public TaxiCustomer(TaxiCustomerData data, Network network, Car taxiCar, PersonsManager personsManager)
    {
        // A new Person is spawned at the saved position and is then given the rest of its saved
        // state.
        this.Person = global::Person.CreateNew(personsManager, data.PersonData.Position);
        this.Person.SetPersistentData(data.PersonData);
        this.TaxiCar = taxiCar;
        this.Credentials = data.Credentials;
        // Resolves the saved element ID in the given network and pairs the element with the saved
        // anchor ID into a vertex.
        var taxiDestinationNode = network.GetElement(data.DestinationUid);
        this.TaxiDestination = new NetworkSearch.Vertex(taxiDestinationNode, data.DestinationAnchorUid);
        this.DropPoint = data.DropPoint;
        this.FinalDestination = data.FinalDestination;
        // The restoring calculator constructor also subscribes to fines and carries over the saved
        // totals.
        this.reviewCalculator = new ReviewCalculator(this, data.ReviewCalculatorData);
    }

    /// <summary>
    /// Adds elapsed time to the waiting total, which GetReview compares with the pickup allowance.
    /// </summary>
    public void UpdateWaitingExperience(float deltaTime)
    {
        this.reviewCalculator.UpdateWaitingExperience(deltaTime);
    }

    public void UpdateDriveExperience(float deltaTime)
    {
        // Acceleration is derived from successive samples of the car's Rigidbody velocity.
        this.reviewCalculator.UpdateDriveExperience(deltaTime, this.TaxiCar.Rigidbody.velocity);
    }

    /// <summary>
    /// Each call rolls new random stars, tip and comment, so repeated calls can give different
    /// results.
    /// </summary>
    public CustomerReview GetCustomerReview()
    {
        return this.reviewCalculator.GetReview();
    }

    public void DestroyResources()
    {
        this.reviewCalculator.DestroyResources();
    }

    public TaxiCustomerData GetPersistentData()
    {
        // Saves the destination as its element ID and anchor ID, so the restoring constructor can
        // resolve them again.
        return new TaxiCustomerData(
            this.Person.GetPersistentData(),
            this.Credentials,
            this.TaxiDestination.Element.ElementUid,
            this.TaxiDestination.AnchorUid,
            this.DropPoint,
            this.FinalDestination,
            this.reviewCalculator.GetPersistentData()
            );
    }

    [Serializable]
    public struct CustomerCredentials
    {
        /// <summary>
        /// The backing fields carry SerializeField, so JsonUtility stores the name and the phone
        /// even though the setters are private.
        /// </summary>
        [field: SerializeField]
        public string Name { get; private set; }
        
        [field: SerializeField]
        public string Phone { get; private set; }

        public CustomerCredentials(string name, string phone)
        {
            this.Name = name;
            this.Phone = phone;
        }

        /// <summary>
        /// Picks a name and a phone number from the nested generators.
        /// </summary>
        public static CustomerCredentials GenerateRandom()
        {
            string name = NameGenerator.GetRandomName();
            string phone = PhoneNumberGenerator.GetRandomPhoneNumber();
            return new CustomerCredentials(name, phone);
        }
    }
    
    [Serializable]
    public struct CustomerReview
    {
        [field: SerializeField]
        public float Stars { get; private set; }
        
        /// <summary>
        /// Assigned from decimal values in the constructor, so SerializableDecimal converts
        /// implicitly from decimal.
        /// </summary>
        [field: SerializeField]
        public SerializableDecimal Money { get; private set; }
        
        [field: SerializeField]
        public SerializableDecimal Tip { get; private set; }
        
        [field: SerializeField]
        public string Comment { get; private set; }
        
        public CustomerReview(float stars, decimal money, decimal tip, string comment)
        {
            this.Stars = stars;
            this.Money = money;
            this.Tip = tip;
            this.Comment = comment;
        }
    }
    
    /// <summary>
    /// Fare in money units per kilometer, applied to the pickup distance plus the trip distance.
    /// </summary>
    private const decimal FarePerKilometer = 30;

    private class ReviewCalculator
    {
        /// <summary>
        /// Every review comment joins one item from a base list and one item from a matching
        /// additional list, separated by a space.
        /// </summary>
        private static string[] PositiveComments = {
            "Great ride!",
            "Superb.",
            "Would call again.",
            "Such a nice person.",
            "Amazing!",
            "Loved it!",
            "Great experience.",
            "Best ride ever."
        };

        private static string[] NeutralComments = {
            "No problem.",
            "It was okay.",
            "Not bad.",
            "Not great, not terrible.",
            "I had worse rides."
        };

        private static string[] NegativeComments = {
            "Terrible!",
            "What a shame.",
            "Soo bad!",
            "What a horrible ride.",
            "Simply dreadful.",
            "Awful, to say the least.",
            "Appaling.",
            "Worst driving ever."
        };
    
        private static string[] OutOfRoadComments = {
            "Would prefer to stay on road.",
            "But use the road next time.",
            "You know you should stay on road, right?"
        };

        private static string[] PeopleInjuredComments = {
            "Would prefer to not kill pedestrians.",
            "That poor person we injured!",
            "I'm calling the police.",
            "Don't kill people next time.",
            "You're a murderer!",
            "You know that pedestrian had a family."
        };

        private static string[] LongWaitComments = {
            "Had to wait forever.",
            "Waited for a long time."
        };

        private static string[] LongDriveComments = {
            "It took really long.",
            "It would be faster to walk.",
            "Maan this guy is not in a hurry."
        };

        private static string[] HighAccelerationComments = {
            "Should've brought my puking bag.",
            "Ordered taxi, got rodeo.",
            "You know this is not a racetrack, right?."
        };

        private static string[] AdditionalPositiveComments = {
            "The music was good.",
            "You do a good job.",
            "More rides like this please.",
            "Have a great day.",
            "Have a wonderful day!",
            "The right person in the right place.",
            "I wish more drivers were like this.",
            "Are you free tonight?"
        };

        /// <summary>
        /// Distances in meters are divided by this to give the allowed seconds, assuming the time
        /// deltas passed in are seconds.
        /// </summary>
        private const float RequiredAverageSpeed = 7f;

        /// <summary>
        /// Extra seconds added to each allowed time.
        /// </summary>
        private const float PatienceBuffer = 5;

        /// <summary>
        /// Steps longer than this still add driving time but give no acceleration sample.
        /// </summary>
        private const float MaxIntervalToCalculateAcceleration = 0.1f;
        /// <summary>
        /// A peak acceleration magnitude above this lowers the review only when no case checked
        /// before it applies.
        /// </summary>
        private const float MaxAcceptedAcceleration = 45f;

        public const int MaxCommentLength = 70;
        
        private readonly TaxiCustomer customer;

        /// <summary>
        /// Both distances set the time limits and the fare in GetReview.
        /// </summary>
        private Distance distanceToCustomer;

        private Distance travelDistance;

        private float totalWaitingTime = 0;

        private float totalDrivingTime = 0;
        
        private int outOfRoadFines = 0;

        private int peopleInjured = 0;

        /// <summary>
        /// Null until the first driving sample; it is not saved, so after a restore the first
        /// sample only seeds it.
        /// </summary>
        private Vector3? lastRegisteredVelocity = null;

        /// <summary>
        /// The largest acceleration magnitude seen so far; it starts at 0 and is kept across saves.
        /// </summary>
        private float biggestAcceleration;

        public ReviewCalculator(TaxiCustomer customer, Distance distanceToCustomer, Distance travelDistance)
        {
            this.customer = customer;
            this.distanceToCustomer = distanceToCustomer;
            this.travelDistance = travelDistance;
            this.customer.TaxiCar.OnFineReceived += this.HandleFineGiven;
        }
        
        /// <summary>
        /// Chains to the first constructor so the fine subscription is made, then overwrites the
        /// counters with the saved ones.
        /// </summary>
        public ReviewCalculator(TaxiCustomer customer, ReviewCalculatorData data) : this(customer, data.DistanceToCustomer, data.TravelDistance)
        {
            this.totalWaitingTime = data.TotalWaitingTime;
            this.totalDrivingTime = data.TotalDrivingTime;
            this.outOfRoadFines = data.OutOfRoadFines;
            this.peopleInjured = data.PeopleInjured;
            this.biggestAcceleration = data.BiggestAcceleration;
        }

        public ReviewCalculatorData GetPersistentData()
        {
            return new ReviewCalculatorData(
                this.distanceToCustomer, 
                this.travelDistance, 
                this.totalWaitingTime, 
                this.totalDrivingTime, 
                this.outOfRoadFines,
                this.peopleInjured,
                this.biggestAcceleration);
        }

        public void DestroyResources()
        {
            // Skips unsubscribing when the car is null or destroyed, since Unity's object equality
            // reports both as null.
            if (this.customer.TaxiCar != null)
            {
                this.customer.TaxiCar.OnFineReceived -= this.HandleFineGiven;
            }
        }

        private void HandleFineGiven(Car.Fine fine)
        {
            // While the customer's Person object is active, fines are ignored, so only fines
            // received while that object is switched off count toward this review.
            if (this.customer.Person.gameObject.activeSelf)
            {
                return;
            }

            if (fine.Type == Car.FineType.DrivedOutOfRoad)
            {
                this.outOfRoadFines++;
            }
            else if (fine.Type == Car.FineType.DrivedIntoPerson)
            {
                this.peopleInjured++;
            }
        }

        public void UpdateWaitingExperience(float timeDelta)
        {
            this.totalWaitingTime += timeDelta;
        }

        public void UpdateDriveExperience(float timeDelta, Vector3 velocity)
        {
            this.totalDrivingTime += timeDelta;

            // An acceleration needs a previous velocity and a short step. Example: a velocity
            // change of 2 over 0.02 s gives 100, which is above the limit of 45.
            if (timeDelta <= MaxIntervalToCalculateAcceleration && this.lastRegisteredVelocity.HasValue)
            {
                var acceleration = (velocity - this.lastRegisteredVelocity.Value) / timeDelta;
                float accelerationMagnitude = acceleration.magnitude;
                if (accelerationMagnitude > this.biggestAcceleration)
                {
                    this.biggestAcceleration = accelerationMagnitude;
                }
            }
            
            // Stored even when the step was too long, so the next short step is compared against
            // this frame.
            this.lastRegisteredVelocity = velocity;
        }

        public CustomerReview GetReview()
        {
            // Example: 700 m to the customer gives 700 / 7 + 5 = 105 allowed seconds of waiting.
            float maxRideWaitTime = this.distanceToCustomer.Meters / RequiredAverageSpeed + PatienceBuffer;
            float maxTotalDriveTime = this.travelDistance.Meters / RequiredAverageSpeed + PatienceBuffer;
            
            Debug.Log(this.outOfRoadFines);
            Debug.Log(this.peopleInjured);
            Debug.Log(this.biggestAcceleration);
            Debug.Log(this.totalWaitingTime + ", " + maxRideWaitTime);
            Debug.Log(this.totalDrivingTime + ", " + maxTotalDriveTime);

            float stars;
            float tipPercent = 0;
            string comment;
            
            // Cases are checked in this order, and only the first match applies: injuries, a long
            // wait, a long drive, off-road fines, hard acceleration, and otherwise a perfect ride.
            if (this.peopleInjured > 0)
            {
                // Injuries give a low star range and no tip, since tipPercent stays 0 in this
                // case.
                stars = RandomStars(0, 3);
                comment = RandomPair(NegativeComments, PeopleInjuredComments);
            }
            else if (this.totalWaitingTime > maxRideWaitTime)
            {
                stars = RandomStars(2, 4);
                // A tip is given only with the stated probability, as a fraction of the fare.
                if (MathUtils.WithProbability(0.3f))
                {
                    tipPercent = MathUtils.RandomInRange(0.05f, 0.1f);
                }
                
                comment = RandomPair(NeutralComments, LongWaitComments);
            }
            else if (this.totalDrivingTime > maxTotalDriveTime)
            {
                // A long drive gives a higher tip chance and a wider tip range than a long wait.
                stars = RandomStars(2, 4);
                if (MathUtils.WithProbability(0.4f))
                {
                    tipPercent = MathUtils.RandomInRange(0.05f, 0.15f);
                }
                comment = RandomPair(NeutralComments, LongDriveComments);
            }
            else if (this.outOfRoadFines > 0)
            {
                stars = RandomStars(3, 5);
                if (MathUtils.WithProbability(0.7f))
                {
                    tipPercent = MathUtils.RandomInRange(0.1f, 0.2f);
                }
                comment = RandomPair(NeutralComments, OutOfRoadComments);
            }
            else if (this.biggestAcceleration > MaxAcceptedAcceleration)
            {
                stars = RandomStars(4, 5);
                if (MathUtils.WithProbability(0.8f))
                {
                    tipPercent = MathUtils.RandomInRange(0.2f, 0.3f);
                }
                comment = RandomPair(NeutralComments, HighAccelerationComments);
            }
            else
            {
                // Only a ride with none of the problems above gets 5 stars, and it always gets a
                // tip of between 0.3 and 0.5 of the fare.
                stars = 5;
                tipPercent = MathUtils.RandomInRange(0.3f, 0.5f);
                comment = RandomPair(PositiveComments, AdditionalPositiveComments);
            }
            
            // Example: 1.2 km to the customer plus 2.5 km of travel gives 30 * 3.7 = 111.
            decimal totalFare = FarePerKilometer * (decimal)(this.distanceToCustomer.Kilometers + this.travelDistance.Kilometers);
            // Both amounts are truncated to whole units: a tip fraction of 0.3 on 111 gives 33.3,
            // stored as 33.
            return new CustomerReview(stars, (int)totalFare, (int)(totalFare * (decimal)tipPercent), comment);
        }

        /// <summary>
        /// Passes to + 1 as the upper bound, so RandomStars(2, 4) asks MathUtils.RandomInRange for
        /// 2 to 5.
        /// </summary>
        private float RandomStars(int from, int to)
        {
            return MathUtils.RandomInRange(from, to + 1);
        }

        private string RandomPair(string[] comments, string[] additionalComments)
        {
            return MathUtils.RandomItem(comments) + " " + MathUtils.RandomItem(additionalComments);
        }
    }

    /// <summary>
    /// Public fields, so JsonUtility can write the calculator's totals; the last velocity sample is
    /// not among them.
    /// </summary>
    [Serializable]
    public class ReviewCalculatorData
    {
        public Distance DistanceToCustomer;
        public Distance TravelDistance;
        public float TotalWaitingTime;
        public float TotalDrivingTime;
        public int OutOfRoadFines;
        public int PeopleInjured;
        public float BiggestAcceleration;

        public ReviewCalculatorData(Distance distanceToCustomer, Distance travelDistance, float totalWaitingTime, float totalDrivingTime, int outOfRoadFines, int peopleInjured, float biggestAcceleration)
        {
            this.DistanceToCustomer = distanceToCustomer;
            this.TravelDistance = travelDistance;
            this.TotalWaitingTime = totalWaitingTime;
            this.TotalDrivingTime = totalDrivingTime;
            this.OutOfRoadFines = outOfRoadFines;
            this.PeopleInjured = peopleInjured;
            this.BiggestAcceleration = biggestAcceleration;
        }
    }
    
    /// <summary>
    /// Flips a fair coin between the male and the female lists and pairs a forename with a surname
    /// from the same side.
    /// </summary>
    private static class NameGenerator
    {
        private static readonly string[] MaleForenames = {
            "Tomáš",
            "Tom",
            "Joník",
            "Erik",
            "Dan",
            "Alfonz",
            "Alfréd",
            "Hugo",
            "Kvído",
            "Otto",
            "Gustav"
        };

        private static readonly string[] FemaleForenames = {
            "Klára",
            "Květa",
            "Mariana",
            "Žofka",
            "Matylda",
            "Táňa",
            "Bára",
            "Daniela",
            "Sára",
            "Linda",
            "Fiona"
        };

        private static readonly string[] MaleSurnames = {
            "Jáňa",
            "Malý",
            "Dolejší",
            "Kupka",
            "Bruckner",
        };

        private static readonly string[] FemaleSurnames = {
            "Cibulová",
            "Matná",
            "Kupková",
            "Šťastná",
        };

        public static string GetRandomName()
        {
            if (MathUtils.WithProbability(0.5f))
            {
                return MathUtils.RandomItem(MaleForenames) + " " + MathUtils.RandomItem(MaleSurnames);
            }
            return MathUtils.RandomItem(FemaleForenames) + " " + MathUtils.RandomItem(FemaleSurnames);
        }
    }

    private static class PhoneNumberGenerator
    {
        private static readonly int[] Codes =
        {
            44, //United Kingdom 
            1, //United States 
            420 //Czech Republic
        };

        public static string GetRandomPhoneNumber()
        {
            int code = MathUtils.RandomItem(Codes);
            // Formats a plus sign and a code from Codes, then three number groups from
            // MathUtils.RandomInRange(100, 1000), all separated by spaces.
            return "+" + code + " " + MathUtils.RandomInRange(100, 1000) + " " + MathUtils.RandomInRange(100, 1000) + " " + MathUtils.RandomInRange(100, 1000);
        }
    }
}
