namespace FentaLix
{
 /// <summary>
 /// Canned, clearly-FAKE vision replies for the dev-only SAMPLE hook. Json is a fenced reply whose
 /// dimension agrees with the drawn geometry; BadScaleJson is the same reply with a dimension value
 /// that contradicts it. SkewJson is a slightly skewed room whose dimension values differ from their
 /// text, and RoomsJson adds named room boxes. None of these are ever sent to a network.
 /// </summary>
 internal static class ImageSample
 {
 /// <summary>
 /// Scale paired with Json and BadScaleJson: 1000 px of wall at 10 mm/px is 10000 mm, which matches
 /// the dimension's value_mm.
 /// </summary>
 internal const double MmPerPx = 10.0;
 internal const double ImageHpx = 1000.0;

 /// <summary>
 /// Wrapped in a json code fence so parsing of fenced replies gets exercised; only the bottom wall
 /// carries thickness_px.
 /// </summary>
 internal const string Json = "```json\n" + @"{
  ""walls"": [
    {""x1"":100,""y1"":100,""x2"":1100,""y2"":100},
    {""x1"":1100,""y1"":100,""x2"":1100,""y2"":900},
    {""x1"":1100,""y1"":900,""x2"":100,""y2"":900,""thickness_px"":20},
    {""x1"":100,""y1"":900,""x2"":100,""y2"":100},
    {""x1"":600,""y1"":100,""x2"":600,""y2"":455},
    {""x1"":600,""y1"":545,""x2"":600,""y2"":900}
  ],
  ""openings"": [
    {""x"":600,""y"":500,""width_px"":90,""kind"":""door""},
    {""x"":350,""y"":100,""width_px"":120,""kind"":""window""}
  ],
  ""columns"": [{""x"":600,""y"":100,""size_px"":30}],
  ""labels"": [
    {""x"":350,""y"":500,""text"":""KITCHEN""},
    {""x"":850,""y"":500,""text"":""BEDROOM""}
  ],
  ""dimensions"": [{""x1"":100,""y1"":900,""x2"":1100,""y2"":900,""value_mm"":10000}],
  ""furniture"": [{""x"":850,""y"":300,""role"":""bed-double""}]
}" + "\n```";

 internal const double SkewMmPerPx = 10.0;
 internal const double SkewHpx = 400.0;

 /// <summary>
 /// Each corner is off by about 5 px so the room is not axis-aligned; the value_mm entries (5750,
 /// 3700) disagree with their text (6000, 4000).
 /// </summary>
 internal const string SkewJson = @"{
  ""walls"": [
    {""x1"":10,""y1"":390,""x2"":590,""y2"":385},
    {""x1"":590,""y1"":385,""x2"":585,""y2"":15},
    {""x1"":585,""y1"":15,""x2"":15,""y2"":20},
    {""x1"":15,""y1"":20,""x2"":10,""y2"":390}
  ],
  ""labels"": [{""x"":300,""y"":200,""text"":""STORE""}],
  ""dimensions"": [
    {""x1"":10,""y1"":395,""x2"":590,""y2"":395,""text"":""6000"",""value_mm"":5750},
    {""x1"":5,""y1"":390,""x2"":5,""y2"":15,""text"":""4000"",""value_mm"":3700}
  ]
}";

 internal const double RoomsMmPerPx = 10.0;
 internal const double RoomsHpx = 800.0;

 /// <summary>
 /// Unfenced; the rooms boxes split at x 520, and the door at y 425 sits in the 380–470 gap of the
 /// interior wall.
 /// </summary>
 internal const string RoomsJson = @"{
  ""walls"": [
    {""x1"":100,""y1"":100,""x2"":900,""y2"":100},
    {""x1"":900,""y1"":100,""x2"":900,""y2"":700},
    {""x1"":900,""y1"":700,""x2"":100,""y2"":700},
    {""x1"":100,""y1"":700,""x2"":100,""y2"":100},
    {""x1"":520,""y1"":100,""x2"":520,""y2"":380},
    {""x1"":520,""y1"":470,""x2"":520,""y2"":700}
  ],
  ""rooms"": [
    {""x1"":100,""y1"":100,""x2"":520,""y2"":700,""name"":""LIVING"",""size_text"":""4000 x 6000""},
    {""x1"":520,""y1"":100,""x2"":900,""y2"":400,""name"":""BED ROOM"",""size_text"":""4000 x 3000""},
    {""x1"":520,""y1"":400,""x2"":900,""y2"":700,""name"":""KITCHEN"",""size_text"":""4000 x 3000""}
  ],
  ""openings"": [{""x"":520,""y"":425,""width_px"":90,""kind"":""door""}],
  ""labels"": [
    {""x"":300,""y"":400,""text"":""LIVING""},
    {""x"":700,""y"":250,""text"":""BED ROOM""}
  ],
  ""dimensions"": [{""x1"":100,""y1"":700,""x2"":900,""y2"":700,""text"":""8000"",""value_mm"":8000}]
}";

 /// <summary>
 /// Text replacement depends on the exact "value_mm":10000 spelling in Json; if Json changes, this
 /// may silently return the same reply.
 /// </summary>
 internal static string BadScaleJson { get { return Json.Replace("\"value_mm\":10000", "\"value_mm\":8000"); } }
 }
}
