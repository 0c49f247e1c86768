// Stand-in for the host's API: the command line, which is the console. End of input or a line
// *Cancel* is Esc.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
        None,
        Keyword,
    }

    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel,
    }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 1,
        NoZeroResponseAccepted = 2,
        NoNegativeResponseAccepted = 4,
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = null)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId = default) : base(status)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value = 0) : base(status)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string keyword = null, Point3d value = default) : base(status, keyword)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptKeywordOptions
    {
        public PromptKeywordOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
        public List<string> Keywords { get; } = new List<string>();
    }

    public class PromptDoubleOptions
    {
        public PromptDoubleOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
        public double DefaultValue { get; set; }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; }
    }

    public class JigPromptPointOptions
    {
        public JigPromptPointOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
        public List<string> Keywords { get; } = new List<string>();
        /// <summary>
        /// GetPoint passes on only Message and Keywords, so these controls and the base point
        /// change nothing here, unlike AutoCAD, which applies them to the prompt.
        /// </summary>
        public UserInputControls UserInputControls { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class JigPrompts
    {
        internal PromptPointResult Result;

        public PromptPointResult AcquirePoint(JigPromptPointOptions options) => Result = Editor.GetPoint(options.Message, options.Keywords);
    }

    public abstract class EntityJig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        protected Entity Entity { get; }

        protected abstract SamplerStatus Sampler(JigPrompts prompts);

        protected abstract bool Update();

        internal SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);

        internal bool Apply() => Update();
    }

    public class Editor
    {
        private readonly Database db;

        internal Editor(Database db)
        {
            this.db = db;
        }

        public void WriteMessage(string message) => Console.Write(message);

        // The stand-in shows nothing, so there is no space to switch.
        public void SwitchToPaperSpace()
        {
        }

        public void SwitchToModelSpace()
        {
        }

        public PromptResult GetString(string message)
        {
            var line = Prompt(message);
            return line is null ? new PromptResult(PromptStatus.Cancel) : new PromptResult(PromptStatus.OK, line);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var line = Prompt(WithKeywords(options.Message, options.Keywords));
                if (line is null)
                    return new PromptResult(PromptStatus.Cancel);
                var keyword = MatchKeyword(options.Keywords, line);
                if (keyword != null)
                    return new PromptResult(PromptStatus.OK, keyword);
            }
        }

        // An entity is picked by its handle; an empty line picks none.
        public PromptEntityResult GetEntity(string message)
        {
            while (true)
            {
                var line = Prompt(message);
                if (line is null)
                    return new PromptEntityResult(PromptStatus.Cancel);
                if (line == "")
                    return new PromptEntityResult(PromptStatus.None);
                if (long.TryParse(line, NumberStyles.HexNumber, null, out var handle) && db.GetObject(new ObjectId(handle)) is Entity)
                    return new PromptEntityResult(PromptStatus.OK, new ObjectId(handle));
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                var line = Prompt(options.Message);
                if (line is null)
                    return new PromptDoubleResult(PromptStatus.Cancel);
                if (line == "" && options.AllowNone)
                    return new PromptDoubleResult(PromptStatus.None);
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && (value != 0 || options.AllowZero))
                    return new PromptDoubleResult(PromptStatus.OK, value);
            }
        }

        // Asks the jig for one sample and returns what its point prompt got.
        public PromptResult Drag(EntityJig jig)
        {
            var prompts = new JigPrompts();
            // Only one pass is made, whereas AutoCAD calls the sampler again for each cursor move
            // until input is accepted.
            if (jig.Sample(prompts) == SamplerStatus.OK)
                jig.Apply();
            return prompts.Result;
        }

        internal static PromptPointResult GetPoint(string message, List<string> keywords)
        {
            while (true)
            {
                var line = Prompt(WithKeywords(message, keywords));
                if (line is null)
                    return new PromptPointResult(PromptStatus.Cancel);
                if (line == "")
                    return new PromptPointResult(PromptStatus.None);
                var keyword = MatchKeyword(keywords, line);
                if (keyword != null)
                    return new PromptPointResult(PromptStatus.Keyword, keyword);
                try
                {
                    return new PromptPointResult(PromptStatus.OK, null, Point3d.Parse(line));
                }
                catch (FormatException)
                {
                }
            }
        }

        // Writes the prompt and reads a line, echoed when input is redirected; null is Esc.
        internal static string Prompt(string message)
        {
            Console.Write(message + " ");
            var line = Console.ReadLine();
            if (line != null && Console.IsInputRedirected)
                Console.WriteLine(line);
            return line == "*Cancel*" ? null : line?.Trim();
        }

        private static string WithKeywords(string message, List<string> keywords) =>
            keywords.Count == 0 ? message : message.TrimEnd(':') + " [" + string.Join("/", keywords) + "]:";

        // A keyword is typed as written or as its capital letters, ignoring case.
        private static string MatchKeyword(List<string> keywords, string input) => keywords.Find(k =>
            string.Equals(k, input, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(new string(k.Where(char.IsUpper).ToArray()), input, StringComparison.OrdinalIgnoreCase));
    }
}
