/*
 * Checks the pure score arithmetic and the on-screen formatting without starting a level.
 */
using Xunit;

public class ScoreRuleTests
{
    [Fact]
    public void ReviewsAverageTheStarsAndFinesCanMakeMoneyNegative()
    {
        // The new average is (4 × 3 + 5) / 4 = 4.25 stars, and the money is 10 + 20 fare + 3 tip =
        // 33.
        var score = new TaxiMission.MissionScore(10m, 4f, 3).WithNewReview(new TaxiCustomer.CustomerReview(5, 20, 3, "Superb."));
        Assert.Equal(4.25f, score.Stars);
        Assert.Equal(4, score.NumberOfReviews);
        Assert.Equal(33m, score.Money.Value);

        // A 100 fine takes 33 to -67 and leaves the stars and the review count unchanged.
        var fined = score.WithFine(new Car.Fine(100, Car.FineType.DrivedIntoPerson));
        Assert.Equal(-67m, fined.Money.Value);
        Assert.Equal(4.25f, fined.Stars);
        Assert.Equal(4, fined.NumberOfReviews);
        // Starting from Empty, the first review's stars become the average directly.
        Assert.Equal(1, TaxiMission.MissionScore.Empty.WithNewReview(new TaxiCustomer.CustomerReview(1, 0, 0, "")).Stars);
    }

    [Fact]
    public void MoneyStarsAndDistancesAreFormattedForTheScreen()
    {
        Assert.Equal("12.50", Score.FormatMoney(12.5m));
        Assert.Equal("-3.00", Score.FormatMoney(-3m));
        Assert.Equal("0.00", Score.FormatMoney(0m));
        // 3.96 rounds to one decimal place as 4.0.
        Assert.Equal("4.0 / 5", Score.FormatStars(3.96f));
        Assert.Equal("35 m", Distance.FromMeters(35.2f).PrettyToString());
        // 999.6 m rounds to 1000 m and is still shown in metres, not switched to kilometres.
        Assert.Equal("1000 m", Distance.FromMeters(999.6f).PrettyToString());
        Assert.Equal("1.5 km", Distance.FromUnits(1520).PrettyToString());
        Assert.Equal("2.0 km", Distance.FromKilometers(2).PrettyToString());
    }
}
