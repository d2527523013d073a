using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SupportTests {
    // The form as Main creates it, shown as Application.Run shows it.
    static Form Open() { var form = (Form)Activator.CreateInstance(Assembly.Load("Support").GetType("Support"), true); form.Show(); return form; }
    static T Field<T>(Form form, string name) => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    static string Text(Form form, string name) => Field<Control>(form, name).Text;

    [Fact] public void OpensInStartState() {
        using (var form = Open()) {
            Assert.Equal("Let's get started", Text(form, "title"));
            Assert.True(Field<Button>(form, "start").Visible); Assert.Equal("Get my code", Text(form, "start"));
            Assert.Equal("Only share your code with a technician you contacted.", Text(form, "status"));
        }
    }
}
