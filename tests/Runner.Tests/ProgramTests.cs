/*
 * Tests call Runner.Program's private static Main and Resolver through reflection, closing any
 * window they open from Application.Idle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Runner.Tests
{
    public class ProgramTests
    {
        static readonly Type Program = Assembly.Load("Runner").GetType("Runner.Program");

        static object Call(string method, params object[] arguments)
        {
            return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        [Fact]
        public void MainOpensTheViewerOnRunnersWorksheets()
        {
            string title = null;
            var thread = new Thread(() =>
            {
                // Idle fires when the message loop has nothing to do, so the handler records the
                // first open form's title and closes it.
                Application.Idle += (sender, e) =>
                {
                    title = Application.OpenForms[0].Text;
                    Application.OpenForms[0].Close();
                };
                Call("Main", (object)new string[0]);
            });
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if the viewer never closes.
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the viewer did not open and close");
            // The viewer stub builds its title from the Worksheets assembly name, so this proves
            // Main passed Runner's own assembly.
            Assert.Equal("SMath Viewer: Runner", title);
        }

        [Fact]
        public void ResolverServesPackedAssembliesOnceAndNoSatellites()
        {
            var first = (Assembly)Call("Resolver", null, new ResolveEventArgs("SMath.Viewer, Version=1.0.0.0"));
            Assert.Equal("SMath.Viewer", first.GetName().Name);
            // A second request by short name must return the same instance.
            Assert.Same(first, Call("Resolver", null, new ResolveEventArgs("SMath.Viewer")));
            Assert.Null(Call("Resolver", null, new ResolveEventArgs("SMath.Viewer.resources, Culture=de")));

            var boxes = new List<Form>();
            EventHandler answer = (sender, e) =>
            {
                // Contains keeps a form seen on an earlier Idle from being counted twice.
                if (Application.OpenForms.Count > 0 && !boxes.Contains(Application.OpenForms[0]))
                {
                    boxes.Add(Application.OpenForms[0]);
                    Application.OpenForms[0].Close();
                }
            };
            Application.Idle += answer;
            Assert.Null(Call("Resolver", null, new ResolveEventArgs("Missing")));
            Application.Idle -= answer;
            // A failed lookup must open exactly one form.
            Assert.Single(boxes);
        }
    }
}
