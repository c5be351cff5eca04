/*
 * Plays a started level and checks pedestrians as seen from outside. One test follows the first
 * person to appear until its object is destroyed, checking that every frame it is on a sidewalk
 * and that it ends beyond either end of the road. The other test picks an isolated person and
 * spawns a moving car onto them through a console command. It then checks the death, the sound,
 * the fine message, the score and the later removal of the body.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class PedestrianJobTests : GameTest
{
    [Fact]
    public void PeopleWalkAlongTheSidewalkToAnotherHouseAndAreRemovedThere()
    {
        StartLevel();
        WaitUntil(() => Find<Person>() != null, 40);
        var person = Find<Person>();
        var start = person.transform.position;
        var last = start;
        WaitUntil(() =>
        {
            if (person == null) return true;
            last = person.transform.position;
            // Checking |z| accepts either sidewalk, one on each side of the road, to three decimal
            // places.
            Assert.Equal(Scenes.SidewalkZ, Math.Abs(last.z), 3);
            return false;
        }, 200);
        // The person must have covered nearly two road lengths in x and stopped beyond an end,
        // below -5 or above 2 * RoadLength + 5.
        Assert.True(Math.Abs(last.x - start.x) > 2 * Scenes.RoadLength - 10);
        Assert.True(last.x < -5 || last.x > 2 * Scenes.RoadLength + 5);
    }

    [Fact]
    public void HittingAPersonKillsThemAndFinesTheDriver()
    {
        StartLevel();
        Person person = null;
        WaitUntil(() =>
        {
            var people = UnityEngine.Object.FindObjectsOfType<Person>();
            // Only a person between x 10 and 190 with nobody else within 6 units qualifies, so the
            // car can hit exactly one person.
            person = people.FirstOrDefault(p => p.transform.position.x is > 10 and < 190 &&
                                                people.All(other => other == p || Vector3.Distance(other.transform.position, p.transform.position) > 6));
            return person != null;
        }, 60);
        var position = person.transform.position;
        // Invariant formatting keeps a dot decimal separator under any culture. The third argument
        // is 0 for a person on the positive-z side and 180 for one on the other side.
        Run(FormattableString.Invariant($"car {position.x} {Math.Sign(position.z) * 4.8f} {(position.z > 0 ? 0 : 180)} 10"), "wait 0.1");

        Assert.True(person.IsDead);
        Assert.Equal("pedestrian-hit", person.GetComponent<AudioSource>().clip.name);
        Assert.Equal("$100.00 fine for crashing into a person!", Text("Canvas/TaxiMissionControls/FineInfo/MessageText"));
        Assert.Equal(-100m, Mission.Score.Money.Value);
        // After 3.5 more seconds the body has been destroyed, and Unity's overloaded == then
        // reports the reference as null.
        Run("wait 3.5");
        Assert.True(person == null);
    }
}
