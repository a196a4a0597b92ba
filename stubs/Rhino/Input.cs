// Stand-in for the Rhino 8 host's SDK (RhinoCommon), which can't be had here: the command line prompts,
// each answered by one typed line (see TypedInput).
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult,
        Cancel,
        Nothing,
        Option,
        Object,
    }

    public static class RhinoGet
    {
        /// <summary>Shows the current number; a typed number replaces it. An unparsable one prompts again.</summary>
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber)
        {
            double number = outputNumber;
            Result result = Read($"{prompt} <{number.ToString(CultureInfo.InvariantCulture)}>", acceptNothing,
                line => TryParseNumber(line, out number));
            if (result == Result.Success) outputNumber = number;
            return result;
        }

        /// <summary>A point typed as x,y,z (or x,y with z 0). An unparsable one prompts again.</summary>
        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            double[] values = null;
            Result result = Read(prompt, acceptNothing, line =>
            {
                values = new double[3];
                string[] parts = line.Split(',');
                return parts.Length is 2 or 3 && parts.Select((p, i) => TryParseNumber(p, out values[i])).All(ok => ok);
            });
            point = result == Result.Success ? new Point3d(values[0], values[1], values[2]) : Point3d.Unset;
            return result;
        }

        /// <summary>The typed line; an empty line is Nothing where accepted, else an empty string.</summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            string line = TypedInput.ReadLine(prompt);
            if (line == null) return Result.Cancel;
            if (line.Length == 0 && acceptNothing) return Result.Nothing;
            outputString = line;
            return Result.Success;
        }

        /// <summary>Escape is Cancel, an empty line Nothing where accepted; a line not taken prompts again.</summary>
        private static Result Read(string prompt, bool acceptNothing, Func<string, bool> take)
        {
            while (true)
            {
                string line = TypedInput.ReadLine(prompt);
                if (line == null) return Result.Cancel;
                if (line.Length == 0 && acceptNothing) return Result.Nothing;
                if (line.Length > 0 && take(line)) return Result.Success;
                if (line.Length > 0) RhinoApp.WriteLine("Unknown value: " + line);
            }
        }

        internal static bool TryParseNumber(string text, out double number) =>
            double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }
}

namespace Rhino.Input.Custom
{
    public class OptionDouble
    {
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        internal double LowerLimit { get; }

        internal double UpperLimit { get; }

        public double CurrentValue { get; set; }
    }

    /// <summary>What the getters share: the prompt, the number options and the result.</summary>
    public abstract class GetBaseClass
    {
        private readonly List<(string Name, OptionDouble Option)> options = new();
        private string prompt = string.Empty;
        private bool acceptNothing;
        private GetResult result = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;

        public void AcceptNothing(bool enable) => acceptNothing = enable;

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt)
        {
            options.Add((englishName, numberValue));
            return options.Count;
        }

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) =>
            AddOptionDouble(englishName, ref numberValue, englishName);

        public Result CommandResult() => result switch
        {
            GetResult.Cancel => Commands.Result.Cancel,
            GetResult.Nothing => Commands.Result.Nothing,
            _ => Commands.Result.Success,
        };

        internal GetResult Done(GetResult got) => result = got;

        /// <summary>
        /// Prompts until a line is answered: Escape cancels, an empty line is Nothing where accepted
        /// (else Cancel), Name=value sets an option, any other line goes to the answer function, which
        /// returns null to prompt again.
        /// </summary>
        internal GetResult Ask(Func<string, GetResult?> answer)
        {
            string shownOptions = string.Join(" ", options.Select(o =>
                o.Name + "=" + o.Option.CurrentValue.ToString(CultureInfo.InvariantCulture)));
            while (true)
            {
                string line = TypedInput.ReadLine(options.Count == 0 ? prompt : $"{prompt} ( {shownOptions} )");
                GetResult? got = line == null ? GetResult.Cancel
                    : line.Length == 0 ? (acceptNothing ? GetResult.Nothing : GetResult.Cancel)
                    : line.Contains('=') ? SetOption(line)
                    : answer(line);
                if (got is GetResult done) return Done(done);
            }
        }

        private GetResult? SetOption(string line)
        {
            int at = line.IndexOf('=');
            var (name, option) = options.FirstOrDefault(o => string.Equals(o.Name, line[..at].Trim(), StringComparison.OrdinalIgnoreCase));
            if (option != null && RhinoGet.TryParseNumber(line[(at + 1)..], out double value) &&
                value >= option.LowerLimit && value <= option.UpperLimit)
            {
                option.CurrentValue = value;
                return GetResult.Option;
            }

            RhinoApp.WriteLine(option == null ? "Unknown option: " + line : $"{name} takes a number from {option.LowerLimit} to {option.UpperLimit}.");
            return null;
        }
    }

    public class GetOption : GetBaseClass
    {
        /// <summary>Only Name=value, Enter (where accepted) or Escape end it.</summary>
        public GetResult Get() => Ask(_ => null);
    }

    public class GetObject : GetBaseClass
    {
        private readonly List<RhinoObject> picked = new();

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;

        public int ObjectCount => picked.Count;

        public ObjRef Object(int index) => new(picked[index]);

        public ObjRef[] Objects() => picked.Select(o => new ObjRef(o)).ToArray();

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>
        /// Takes the selected objects that pass the filter when there are enough of them; else picks the
        /// objects named by a typed line of ids or names. A maximum of 0 means no upper limit.
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            picked.Clear();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            bool Fits(int count) => count >= Math.Max(1, minimumNumber) && (maximumNumber <= 0 || count <= maximumNumber);

            List<RhinoObject> selected = doc.Objects.GetSelectedObjects(false, false).Where(Passes).ToList();
            if (Fits(selected.Count))
            {
                picked.AddRange(selected);
                return Done(GetResult.Object);
            }

            return Ask(line =>
            {
                var found = new List<RhinoObject>();
                foreach (string token in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    List<RhinoObject> matches = doc.Objects.Where(Passes)
                        .Where(o => Guid.TryParse(token, out Guid id) ? o.Id == id : o.Attributes.Name == token).ToList();
                    if (matches.Count == 0)
                    {
                        RhinoApp.WriteLine("No object found for " + token);
                        return null;
                    }

                    found.AddRange(matches.Except(found));
                }

                if (!Fits(found.Count))
                {
                    RhinoApp.WriteLine($"{found.Count} objects picked; that is too few or too many.");
                    return null;
                }

                picked.AddRange(found);
                doc.Objects.Select(found.Select(o => o.Id));
                return GetResult.Object;
            });
        }

        private bool Passes(RhinoObject o) =>
            GeometryFilter == ObjectType.None || (o.ObjectType & GeometryFilter) != 0;
    }
}
