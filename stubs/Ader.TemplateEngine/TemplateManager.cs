// Stand-in for the Ader.TemplateEngine library, which no registry serves: only the members
// parsercmd calls, handing the rendering on to Stubble.Core, so templates use mustache syntax.
using System.Collections.Generic;
using Stubble.Core.Builders;

namespace Ader.TemplateEngine
{
    public class TemplateManager
    {
        private readonly string template;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private TemplateManager(string template)
        {
            this.template = template;
        }

        public static TemplateManager FromString(string template)
        {
            return new TemplateManager(template);
        }

        public void SetValue(string name, object value)
        {
            values[name] = value;
        }

        public string Process()
        {
            return new StubbleBuilder().Build().Render(template, values);
        }
    }
}
