namespace MoonHistory.Tests;

/// <summary>Example scripts that several tests play.</summary>
internal static class Scripts
{
    /// <summary>The save hosted, the crew and the session started.</summary>
    public const string Session = """
        host save1
        crew Alice Bob
        start
        """;

    /// <summary>A moon day: 120 on the ship at landing, 80 and 150 carried in, Bob strangled,
    /// a long day (half speed) from minute 60 to 300, the game's collected figure 200.</summary>
    public const string MoonDay = """
        route ExperimentationLevel 41 Experimentation
        weather Rainy
        interior Level1Flow
        dayspeed 0.5
        total 900
        scrap 120 ship
        scrap 80
        scrap 150
        clock 60
        land
        carry 80
        carry 150
        weather Stormy
        die Bob Strangulation
        clock 300
        leave
        takeoff 200
        """;

    public const string Day = Session + "\n" + MoonDay;

    /// <summary>A short day on another moon, nobody dying, 300 carried in.</summary>
    public const string OtherMoonDay = """
        route AssuranceLevel 220 Assurance
        interior Level2Flow
        dayspeed 2
        scrap 300
        land
        carry 300
        leave
        takeoff 300
        """;

    /// <summary>Alice alone dies: a wipe, and the 300 that was on the ship at landing is lost.</summary>
    public const string Wipe = """
        host save1
        crew Alice
        start
        route ExperimentationLevel 41 Experimentation
        scrap 300 ship
        scrap 100
        land
        carry 100
        die Alice Drowning
        leave
        takeoff 0
        """;
}
