using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace stream.tests
{
    public class Form1Tests : IDisposable
    {
        readonly Form1 form = new Form1();
        readonly string dir = Path.Combine(Path.GetTempPath(), "stream-tests-" + Guid.NewGuid().ToString("N"));

        public Form1Tests()
        {
            Directory.CreateDirectory(dir);
            Call("Form1_Load", null, EventArgs.Empty);
            Set("AppPath", dir + Path.DirectorySeparatorChar);
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(dir, true);
        }

        object Call(string name, params object[] args) =>
            typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

        T Get<T>(string name) =>
            (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        void Set(string name, object value) =>
            typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value);

        DataTable Table => Get<DataTable>("dataTable1");

        string Caption => Get<DataGrid>("dataGrid1").CaptionText;

        // Runs action and answers every modal dialog that it opens with result; returns each dialog's
        // caption and, for a message box under Mono, its text.
        static List<string> Answering(DialogResult result, Action action)
        {
            var shown = new List<string>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                        if (open.Modal)
                        {
                            var text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                            shown.Add(open.Text + (text == null ? "" : ": " + text.GetValue(open)));
                            open.DialogResult = result;
                        }
                };
                timer.Start();
                action();
            }
            return shown;
        }

        string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void Load_fills_the_table_from_a_scheme_file()
        {
            Assert.True((bool)Call("load", Write("s.txt", "1 E 1 2 10 0\r\n2\tR\t2\t1\t5\t0\r\n")));

            Assert.Equal(2, Table.Rows.Count);
            Assert.Equal(new object[] { 1, 'E', 1, "2", "10", "0" }, Table.Rows[0].ItemArray);
            Assert.Equal('R', Table.Rows[1][1]);
        }

        [Fact]
        public void Load_refuses_a_malformed_file()
        {
            Assert.False((bool)Call("load", Write("bad.txt", "1 E one 2 10 0\r\n")));
        }

        [Fact]
        public void Save_writes_tab_separated_rows_that_load_reads_back()
        {
            Table.Rows.Add(1, 'E', 1, "2", "10", "0");
            Table.Rows.Add(2, 'R', 2, "1", "5", "0");
            string path = Path.Combine(dir, "saved.txt");

            Call("save", path);

            Assert.Equal("1\tE\t1\t2\t10\t0\r\n2\tR\t2\t1\t5\t0\r\n", File.ReadAllText(path));
            Table.Rows.Clear();
            Assert.True((bool)Call("load", path));
            Assert.Equal(2, Table.Rows.Count);
            Assert.Equal("5", Table.Rows[1][4]);
        }

        [Fact]
        public void CheckTypes_clears_a_type_outside_E_C_R_L_I_and_keeps_others()
        {
            Table.Rows.Add(1, 'e', 1, "2", "1", "0");
            Table.Rows.Add(2, 'X', 2, "1", "1", "0");
            Table.Rows.Add(3, 'C', 2, "1", "1", "0");

            Assert.Equal('e', Table.Rows[0][1]);
            Assert.Equal(DBNull.Value, Table.Rows[1][1]);
            Assert.Equal('C', Table.Rows[2][1]);
            Assert.False((bool)Call("checkTypes"));
        }

        [Fact]
        public void New_scheme_clears_the_table_once_the_question_is_answered_No()
        {
            Table.Rows.Add(1, 'E', 1, "2", "1", "0");

            var asked = Answering(DialogResult.No, () => Call("menuItem3_Click", null, EventArgs.Empty));

            Assert.Equal(new[] { "Сохранение: Сохранить текущую схему?" }, asked);
            Assert.Equal(0, Table.Rows.Count);
            Assert.Equal("[схема не сохранена]", Caption);
        }

        [Fact]
        public void Caption_gains_a_star_after_an_edit()
        {
            Assert.Equal("[схема не сохранена]", Caption);

            Table.Rows.Add(1, 'E', 1, "2", "1", "0");

            Assert.Equal("[схема не сохранена]*", Caption);
        }
    }
}
