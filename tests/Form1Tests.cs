/*
 * Drives the Windows Forms editor Form1 through reflection. Private handlers are invoked by name
 * with Call, and private fields such as the grid's DataTable, the file dialogs and AppPath are
 * read or replaced with Get and Set. Each test gets a fresh form and a fresh temporary folder for
 * its scheme files. Answering closes the modal dialogs the handlers open and records what they
 * showed. Tests run one at a time because Answering scans every open form of the application and
 * the check tests share scratch files in AppPath.
 */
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
            // AppPath is set after Form1_Load has run, so check and proceed look for the generator
            // in the test binaries' folder.
            Call("Form1_Load", null, EventArgs.Empty);
            Set("AppPath", AppPath);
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

        // The folder that holds stream.exe and the generator, program.exe.
        static readonly string AppPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        DataTable Table => Get<DataTable>("dataTable1");

        string Caption => Get<DataGrid>("dataGrid1").CaptionText;

        // Runs action and gives each modal dialog that it opens the next answer (OK presses a file
        // dialog's Save button); returns each dialog's caption and, for a message box, its text.
        static List<string> Answering(Action action, params DialogResult[] answers)
        {
            var shown = new List<string>();
            var answered = new HashSet<Form>();
            // The timer runs on this thread. While action is blocked in ShowDialog, the dialog's
            // own message loop still delivers Tick every 50 ms, and that is how the lambda reaches
            // the dialog.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // answered.Add returns false for a form already seen, so a dialog that stays
                    // open across several ticks is recorded and answered only once.
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal && answered.Add(f)).ToList())
                    {
                        // Only a dialog whose class has a private msgbox_text field, which is a
                        // message box, gets its text added after the caption.
                        var text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        shown.Add(open.Text + (text == null ? "" : ": " + text.GetValue(open)));
                        // The n-th dialog gets the n-th answer. Dialogs beyond the list get
                        // Cancel, so an unexpected extra dialog is closed and the test does not
                        // hang.
                        var answer = shown.Count <= answers.Length ? answers[shown.Count - 1] : DialogResult.Cancel;
                        // Setting DialogResult on a modal form closes it. For OK, a form with an
                        // accept button has that button clicked instead, so a file dialog saves to
                        // its chosen file name.
                        if (answer == DialogResult.OK && open.AcceptButton != null)
                            open.AcceptButton.PerformClick();
                        else
                            open.DialogResult = answer;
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
            // Fields may be split by spaces or tabs. Each row keeps an int number, a char type, an
            // int source and the last three columns as strings.
            Assert.True((bool)Call("load", Write("s.txt", "1 E 1 2 10 0\r\n2\tR\t2\t1\t5\t0\r\n")));

            Assert.Equal(2, Table.Rows.Count);
            Assert.Equal(new object[] { 1, 'E', 1, "2", "10", "0" }, Table.Rows[0].ItemArray);
            Assert.Equal('R', Table.Rows[1][1]);
        }

        [Fact]
        public void Open_rolls_a_malformed_file_back_with_a_warning()
        {
            AddValidScheme();
            // Adding a row with no type marks the table as edited, so Open first asks about
            // saving, and the answer No declines. Loading then fails on the bad file's second
            // line, which has "one" in the integer source column. The table must return to exactly
            // its earlier rows, this one included, and the caption must keep its star.
            Table.Rows.Add(3, DBNull.Value, 1, "2", "1", "0");
            var before = Table.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToList();
            Get<OpenFileDialog>("openDlg").FileName = Write("bad.txt", "3 C 1 2 1 0\r\n4 E one 2 1 0\r\n");

            var shown = Answering(() => Call("menuItem9_Click", null, EventArgs.Empty), DialogResult.No, DialogResult.OK, DialogResult.OK);

            Assert.Equal("Ошибка: Неправильный формат входного файла", shown.Last());
            Assert.Equal(before, Table.Rows.Cast<DataRow>().Select(r => r.ItemArray));
            Assert.Equal("[схема не сохранена]*", Caption);
        }

        [Fact]
        public void Save_writes_tab_separated_rows_that_load_reads_back()
        {
            AddValidScheme();
            string path = Path.Combine(dir, "saved.txt");

            Call("save", path);

            // Rows are written tab-separated, one per CRLF-ended line, in column order.
            Assert.Equal("1\tE\t1\t2\t10\t0\r\n2\tR\t2\t1\t5\t0\r\n", File.ReadAllText(path));
            Table.Rows.Clear();
            Assert.True((bool)Call("load", path));
            Assert.Equal(2, Table.Rows.Count);
            Assert.Equal("5", Table.Rows[1][4]);
        }

        [Fact]
        public void Save_of_a_character_outside_one_byte_reports_it_and_leaves_the_file_as_it_was()
        {
            string path = Write("saved.txt", "1\tE\t1\t2\t10\t0\r\n");
            // The current file holds one saved row before the table is edited. The save then fails
            // on Ж, and the test checks that this one row is still on disk and the caption keeps
            // its star.
            Set("CurrentFileName", path);
            AddValidScheme();
            Table.Rows[1][4] = "Ж";

            var shown = Answering(() => Call("menuItem10_Click", null, EventArgs.Empty), DialogResult.OK);

            Assert.Equal("Ошибка", shown.Single().Split(':')[0]);
            Assert.Equal("1\tE\t1\t2\t10\t0\r\n", File.ReadAllText(path));
            Assert.Equal(path + "*", Caption);
        }

        [Fact]
        public void Ctrl_X_in_a_cell_being_edited_is_left_to_the_cell_not_to_Exit()
        {
            Table.Rows.Add(1, 'E', 1, "2", "1", "0");
            form.Show();
            var grid = Get<DataGrid>("dataGrid1");
            // Selecting a cell of the shown form opens its text box. Clearing
            // IsInEditOrNavigateMode makes the box act as if text had been typed, so Ctrl+X
            // belongs to the text.
            grid.CurrentCell = new DataGridCell(0, 4);
            var cell = grid.Controls.OfType<DataGridTextBox>().Single(c => c.Visible);
            cell.IsInEditOrNavigateMode = false; // as after a typed key
            // 0x100 is the Windows key-down message. ProcessCmdKey returning false means no menu
            // shortcut took the key, and the queued No would answer any question that did appear.
            object[] args = { Message.Create(cell.Handle, 0x100, (IntPtr)Keys.X, IntPtr.Zero), Keys.Control | Keys.X };
            var process = typeof(Control).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);

            var shown = Answering(() => Assert.False((bool)process.Invoke(cell, args)), DialogResult.No);

            Assert.Empty(shown);
        }

        [Fact]
        public void CheckTypes_clears_a_type_outside_E_C_R_L_I_and_keeps_others()
        {
            // A type outside the set is cleared as its row is added, so 'X' becomes DBNull, while
            // lowercase 'e' and 'C' stay as they are.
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

            var asked = Answering(() => Call("menuItem3_Click", null, EventArgs.Empty), DialogResult.No);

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
   
        void AddValidScheme()
        {
            Table.Rows.Add(1, 'E', 1, "2", "10", "0");
            Table.Rows.Add(2, 'R', 2, "1", "5", "0");
        }

        [Fact]
        public void Check_runs_the_generator_and_leaves_no_scratch_files()
        {
            AddValidScheme();

            // check runs the generator from AppPath with input.txt and test.alp as scratch files,
            // and both must be gone after a successful check.
            var shown = Answering(() => Call("check"), DialogResult.OK);

            Assert.Equal(new[] { "Выполнено: Проверка выполнена успешно" }, shown);
            Assert.False(File.Exists(AppPath + "input.txt"));
            Assert.False(File.Exists(AppPath + "test.alp"));
        }

        [Fact]
        public void Check_stops_at_a_repeated_number_before_the_generator()
        {
            AddValidScheme();
            Table.Rows[1][0] = 1;

            var shown = Answering(() => Call("check"), DialogResult.OK);

            Assert.Equal(new[] { "Ошибка: Номер элемента не является уникальным" }, shown);
        }

        [Fact]
        public void Check_reports_the_generators_verdict_on_source_equal_to_sink()
        {
            AddValidScheme();
            // Column 3 is the sink. Setting it to "1" makes it equal to row one's source of 1, and
            // the error for this case comes back from the generator.
            Table.Rows[0][3] = "1";

            var shown = Answering(() => Call("check"), DialogResult.OK);

            Assert.Equal(new[] { "Ошибка: Исток и сток элемента совпадают" }, shown);
        }

        [Fact]
        public void Proceed_writes_the_model_and_appends_a_second_one()
        {
            AddValidScheme();
            string target = Path.Combine(dir, "model.alp");
            Get<SaveFileDialog>("saveFileDialog1").FileName = target;

            // The first proceed answers two dialogs: Save in the file dialog, then the success
            // message. The second call finds the file already there, answers Yes to the question
            // about it and appends.
            var first = Answering(() => Call("proceed"), DialogResult.OK, DialogResult.OK);
            var second = Answering(() => Call("proceed"), DialogResult.OK, DialogResult.Yes, DialogResult.OK);

            Assert.Equal("Выполнено: Модель создана и добавлена в файл:\r\n" + target, first[1]);
            Assert.Equal("Вопрос", second[1].Split(':')[0]);
            string model = File.ReadAllText(target);
            // Splitting on <Model> gives one more piece than there are occurrences, so two models
            // give three pieces.
            Assert.Equal(2, model.Split(new[] { "<Model>" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("<Element Number=\"2\" Type=\"R\" Source=\"2\" Sink=\"1\" Parameter=\"5\" Initial=\"0\"/>", model);
        }
    }
}
