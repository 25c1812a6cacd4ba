/*
 * Edits a table of flow-scheme elements, keeps it in a plain text file, and passes it to an
 * external program.exe that checks the scheme or builds it into a model file. Form1_Load must run
 * first, because it sets AppPath, the base for every scratch file and for the program, and
 * CurrentFileName. Row_Changed runs on every row edit. It validates the type column, sets Changed
 * and marks the caption. The save, open and new handlers clear Changed again. check and proceed
 * write the rows to input.txt, run program.exe, wait for it, and turn its exit code into a
 * message.
 */
namespace stream
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Data;
	using System.Diagnostics;
	using System.IO;
	using System.Globalization;
	using Microsoft.Win32;

	
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.DataGrid dataGrid1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem11;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;		
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.MenuItem menuItem10;
		private System.Windows.Forms.MenuItem menuItem12;
		private System.Windows.Forms.MenuItem menuItem14;
		/// Required designer variable.
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.OpenFileDialog openDlg;
		private System.Windows.Forms.SaveFileDialog saveDlg;
		/// <summary>
		/// Holds either the placeholder set in Form1_Load or the path last saved or opened. The
		/// save handlers treat a leading '[' as "no file yet", and RefreshTableCaption shows this
		/// value as the grid caption.
		/// </summary>
		private string CurrentFileName;
		/// <summary>
		/// The executable's directory including its trailing backslash. program.exe, help.html,
		/// input.txt, test.alp and the temp files are all found by appending a bare name to it.
		/// </summary>
		private string AppPath;
		public Form1()
		{
			// Required for Windows Form Designer support
			InitializeComponent();

		}

		/// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager (typeof (Form1));
			this.dataGrid1 = new System.Windows.Forms.DataGrid();
			this.dataTable1 = new System.Data.DataTable();
			this.dataColumn1 = new System.Data.DataColumn();
			this.dataColumn2 = new System.Data.DataColumn();
			this.dataColumn3 = new System.Data.DataColumn();
			this.dataColumn4 = new System.Data.DataColumn();
			this.dataColumn5 = new System.Data.DataColumn();
			this.dataColumn6 = new System.Data.DataColumn();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.menuItem10 = new System.Windows.Forms.MenuItem();
			this.menuItem12 = new System.Windows.Forms.MenuItem();
			this.menuItem14 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.menuItem11 = new System.Windows.Forms.MenuItem();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.openDlg = new System.Windows.Forms.OpenFileDialog();
			this.saveDlg = new System.Windows.Forms.SaveFileDialog();
			this.dataSet1 = new System.Data.DataSet();

			((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dataTable1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dataSet1)).BeginInit();
			this.SuspendLayout();
			// 
			// dataGrid1
			// 
			this.dataGrid1.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
			this.dataGrid1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.dataGrid1.CaptionBackColor = System.Drawing.Color.Gray;
			this.dataGrid1.CaptionFont = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.dataGrid1.CaptionText = "Список элементов потоковой схемы";
			this.dataGrid1.DataMember = "";
			this.dataGrid1.DataSource = this.dataTable1;
			this.dataGrid1.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGrid1.Name = "dataGrid1";
			this.dataGrid1.Size = new System.Drawing.Size(520, 280);
			this.dataGrid1.TabIndex = 0;
			// 
			// dataTable1
			// 
			this.dataTable1.Columns.AddRange(new System.Data.DataColumn[] {
            this.dataColumn1,
            this.dataColumn2,
            this.dataColumn3,
            this.dataColumn4,
            this.dataColumn5,
            this.dataColumn6});
			this.dataTable1.TableName = "Table1";
			this.dataTable1.RowChanged += new System.Data.DataRowChangeEventHandler(this.Row_Changed);
			// 
			// dataColumn1
			// 
			this.dataColumn1.AllowDBNull = false;
			this.dataColumn1.AutoIncrement = true;
			this.dataColumn1.Caption = "Номер";
			this.dataColumn1.ColumnName = "Номер";
			this.dataColumn1.DataType = typeof(int);
			// 
			// dataColumn2
			// 
			this.dataColumn2.Caption = "Тип";
			this.dataColumn2.ColumnName = "Тип";
			this.dataColumn2.DataType = typeof(char);
			// 
			// dataColumn3
			// 
			this.dataColumn3.Caption = "Исток";
			this.dataColumn3.ColumnName = "Исток";
			this.dataColumn3.DataType = typeof(int);
			this.dataColumn3.DefaultValue = 0;
			// 
			// dataColumn4
			// 
			this.dataColumn4.Caption = "Cток";
			this.dataColumn4.ColumnName = "Cток";
			this.dataColumn4.DefaultValue = "0";
			// 
			// dataColumn5
			// 
			this.dataColumn5.Caption = "Параметр";
			this.dataColumn5.ColumnName = "Параметр";
			this.dataColumn5.DefaultValue = "1";
			// 
			// dataColumn6
			// 
			this.dataColumn6.Caption = "Нач. значение";
			this.dataColumn6.ColumnName = "Нач. значение";
			this.dataColumn6.DefaultValue = "0";
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem1,
            this.menuItem2,
            this.menuItem7});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem3,
            this.menuItem9,
            this.menuItem10,
            this.menuItem12,
            this.menuItem14,
            this.menuItem4});
			this.menuItem1.Text = "&Файл";
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 0;
			this.menuItem3.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
			this.menuItem3.Text = "&Новая схема";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Index = 1;
			this.menuItem9.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
			this.menuItem9.Text = "&Открыть";
			this.menuItem9.Click += new System.EventHandler(this.menuItem9_Click);
			// 
			// menuItem10
			// 
			this.menuItem10.Index = 2;
			this.menuItem10.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.menuItem10.Text = "&Сохранить";
			this.menuItem10.Click += new System.EventHandler(this.menuItem10_Click);
			// 
			// menuItem12
			// 
			this.menuItem12.Index = 3;
			this.menuItem12.Shortcut = System.Windows.Forms.Shortcut.CtrlShiftS;
			this.menuItem12.Text = "Сохранить &как";
			this.menuItem12.Click += new System.EventHandler(this.menuItem12_Click);
			// 
			// menuItem14
			// 
			this.menuItem14.Index = 4;
			this.menuItem14.Text = "-";
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 5;
			this.menuItem4.Shortcut = System.Windows.Forms.Shortcut.CtrlX;
			this.menuItem4.Text = "&Выход";
			this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 1;
			this.menuItem2.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem5,
            this.menuItem6});
			this.menuItem2.Text = "&Модель";
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 0;
			this.menuItem5.Shortcut = System.Windows.Forms.Shortcut.F6;
			this.menuItem5.Text = "П&роверить";
			this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 1;
			this.menuItem6.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.menuItem6.Text = "&Построить";
			this.menuItem6.Click += new System.EventHandler(this.menuItem6_Click);
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 2;
			this.menuItem7.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem8,
            this.menuItem11});
			this.menuItem7.Text = "&Справка";
			// 
			// menuItem8
			// 
			this.menuItem8.Index = 0;
			this.menuItem8.Shortcut = System.Windows.Forms.Shortcut.F1;
			this.menuItem8.Text = "&Вызов справки";
			this.menuItem8.Click += new System.EventHandler(this.menuItem8_Click);
			// 
			// menuItem11
			// 
			this.menuItem11.Index = 1;
			this.menuItem11.Shortcut = System.Windows.Forms.Shortcut.ShiftF1;
			this.menuItem11.Text = "&О программе";
			this.menuItem11.Click += new System.EventHandler(this.menuItem11_Click);
			// 
			// saveFileDialog1
			// 
			this.saveFileDialog1.FileName = "Stream";
			this.saveFileDialog1.OverwritePrompt = false;
			this.saveFileDialog1.Title = "Открыть или создать новый файл AnyLogic";
			// 
			// saveDlg
			// 
			this.saveDlg.FileName = "doc1";
			// 
			// dataSet1
			// 
			this.dataSet1.DataSetName = "NewDataSet";
			this.dataSet1.Locale = new System.Globalization.CultureInfo("ru-RU");
			this.dataSet1.Tables.AddRange(new System.Data.DataTable[] {
            this.dataTable1});
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(520, 283);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.dataGrid1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject ("$this.Icon")));
			this.MaximizeBox = false;
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = "Генератор потоковых схем для AnyLogic";
			this.Load += new System.EventHandler(this.Form1_Load);
			((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dataTable1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dataSet1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	
		private System.Data.DataSet dataSet1;
		/// <summary>
		/// Columns 0 to 5 hold number, type, source, sink, parameter and initial value. check,
		/// proceed and save all write them in this order, and load reads them back by the same
		/// position.
		/// </summary>
		private System.Data.DataTable dataTable1;
		private System.Data.DataColumn dataColumn1;
		private System.Data.DataColumn dataColumn2;
		private System.Data.DataColumn dataColumn3;
		private System.Data.DataColumn dataColumn4;
		private System.Data.DataColumn dataColumn5;
		private System.Data.DataColumn dataColumn6;
		/// <summary>
		/// Set by Row_Changed on any row change and cleared only after a successful save, open or
		/// new scheme. It drives the caption's '*' and whether Exit offers to save.
		/// </summary>
		private bool Changed;		
		/// The main entry point for the application.
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}
		private void Form1_Load(object sender, System.EventArgs e)
		{
			saveFileDialog1.Filter = "AnyLogic|*.alp|All Files|*.*";
			saveDlg.Filter = "Text files|*.txt|All Files|*.*";
			openDlg.Filter = "Text files|*.txt|All Files|*.*";
			CurrentFileName = "[схема не сохранена]";
			dataGrid1.CaptionText = CurrentFileName;
			// Worked example: a command line of "C:\tools\stream.exe" loses its quotes, and the
			// next line cuts after the last backslash, giving C:\tools\. With no backslash,
			// LastIndexOf gives -1, so AppPath becomes empty and every file resolves against the
			// working directory.
			AppPath =System.Environment.CommandLine.TrimStart('"').TrimEnd('"');
			AppPath = AppPath.Substring(0,AppPath.LastIndexOf("\\")+1);
			Changed=false;
			// Номера элементов - не уникальными
			dataTable1.Columns[0].Unique = false;
		}
		/// <summary>
		/// This also fires for each row that load or the backup restore adds. That is why callers
		/// that fill the table reset Changed themselves afterwards.
		/// </summary>
		private void Row_Changed(object sender, System.Data.DataRowChangeEventArgs e)
		{	
			// При изменении строки проверяются типы
			checkTypes();
			// И выставляется флаг, что таблица изменилась
			Changed = true;
			RefreshTableCaption();
		}
		
		// Обновление заголовка таблицы последним сохранённым файлом
		private void RefreshTableCaption()
		{
			// The last-character test stops repeated edits from stacking marks. For example,
			// C:\m.txt with Changed set becomes C:\m.txt*, and it stays that way after further
			// edits.
			dataGrid1.CaptionText = CurrentFileName;
			// Если таблица изменилась, в заголовке таблицы дописывается *
			if(Changed && dataGrid1.CaptionText[dataGrid1.CaptionText.Length-1] != '*')
				dataGrid1.CaptionText = dataGrid1.CaptionText+"*";
		}
		// Проверка модели
		private int check()
		{
			try
			{
				// Проверка номеров на уникальность
				try
				{
					// Turning Unique on makes ADO.NET build a constraint, which throws if two rows
					// share a number. Turning it straight off again lets the user keep typing
					// duplicates while editing.
					dataTable1.Columns[0].Unique = true;
					dataTable1.Columns[0].Unique = false;
				}
				catch(Exception )
				{
					MessageBox.Show("Номер элемента не является уникальным", "Ошибка",
						MessageBoxButtons.OK,  MessageBoxIcon.Warning);
					return 0;
				}
				// Возвращение номерам уникальности
				dataTable1.Columns[0].Unique = true;
				// Repeating the toggle cannot throw here, since the first toggle already passed.
				// It leaves Unique false as before.
				dataTable1.Columns[0].Unique = false;
				
				// Проверка типов на правильность
				checkTypes();
				// Проверка на длину цепи
				if (dataSet1.Tables[0].Rows.Count<2)
				{
					MessageBox.Show("Модель должна содержать как минимум 2 элемента",
						"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return 0;
				}
				// Проверка: у каждого элемента должен быть определён тип
				for(int i=0;i<dataSet1.Tables[0].Rows.Count;i++)
				{
					DataRow dr = dataSet1.Tables[0].Rows[i];
					if (dr[1]==System.DBNull.Value)
					{
						MessageBox.Show("Не определен тип одного из элементов",
							"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return 0;
					}
				}
				
				// Формирование входного файла
				string smodel="";
				// Each row becomes six space-separated fields plus CRLF. For example, 1, E, 0,
				// "1", "10", "0" becomes "1 E 0 1 10 0\r\n".
				for(int i=0;i<dataSet1.Tables[0].Rows.Count;i++)
				{
					DataRow dr = dataSet1.Tables[0].Rows[i];
					smodel = smodel + dr[0].ToString() + " " + dr[1].ToString()
						+ " " + dr[2].ToString() + " " + dr[3].ToString()
						+ " " + dr[4].ToString() + " " + dr[5].ToString()+'\r'+'\n';	
				}
				
				// check points the generator at a throwaway test.alp rather than a user file.
				// Deleting it first means the program starts from no file.
				if (File.Exists(AppPath+"test.alp"))
					File.Delete(AppPath+"test.alp");
				
				// Convert.ToByte throws for any character above 255. The outer catch shows that
				// error before input.txt or program.exe is touched.
				byte[] bytes = new byte[smodel.Length];
				for(int i=0;i<smodel.Length;i++)
					bytes[i] = Convert.ToByte(smodel[i]);
				File.WriteAllBytes(AppPath+"input.txt", bytes);
				// Запуск внешней программы для проверки
				Process myProcess = new Process();
				ProcessStartInfo myProcessInfo = new ProcessStartInfo();
				myProcessInfo.FileName = AppPath+"program.exe" ;
				myProcessInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
				// The path is quoted so that a directory containing spaces reaches the program as
				// one argument.
				myProcessInfo.Arguments = '"'+ AppPath+"test.alp" +'"';
				myProcessInfo.WorkingDirectory = AppPath;
				myProcess.StartInfo = myProcessInfo;
				myProcess.Start();
				// This blocks the UI thread until the external program ends, so the form does not
				// respond meanwhile.
				myProcess.WaitForExit();
				// Обработка результатов
				int l=myProcess.ExitCode;
				// Each known exit code maps to one warning text. Any other nonzero code shows
				// nothing, and 0 falls through to the success message below.
				if(l==100) MessageBox.Show("Неправильный тип элемента", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==101) MessageBox.Show("Исток и сток элемента совпадают", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==102) MessageBox.Show("Цепь элементов несвязна, имеет разрывы или имеется узел, которому инцидентен лишь один элемент", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==103) MessageBox.Show("В цепи нет элементов типа E, C или R", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==200) MessageBox.Show("Ошибка закрытия файла", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==201) MessageBox.Show("Ошибка открытия файла", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==202) MessageBox.Show("Неправильный формат указанного файла AnyLogic", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==203) MessageBox.Show("Неправильный формат входного файла", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				
				// Scratch files with these names are removed after every run, whatever the exit
				// code, including files this run did not create.
				if (File.Exists(AppPath+"temp.tmp"))
					File.Delete(AppPath+"temp.tmp");
				if (File.Exists(AppPath+"temp1.tmp"))
					File.Delete(AppPath+"temp1.tmp");
				if (File.Exists(AppPath+"temp2.tmp"))
					File.Delete(AppPath+"temp2.tmp");
				if (File.Exists(AppPath+"input.txt"))
					File.Delete(AppPath+"input.txt");
				if (File.Exists(AppPath+"test.alp"))
					File.Delete(AppPath+"test.alp");
				
				if (l==0) MessageBox.Show("Проверка выполнена успешно", "Выполнено",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				
			}
			catch (Exception E)
			{
				MessageBox.Show(E.Message.ToString(), "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// Every path returns 0, so the outcome reaches the user only through the message
			// boxes.
			return 0;
		}

		// Построение - передача данных внешней программе для генерации модели
		private int proceed()
		{
			// Runs the same validation as check, then lets the user pick the real target file
			// instead of test.alp.
			try
			{
				// Проверка номеров на уникальность
				try
				{
					dataTable1.Columns[0].Unique = true;
					dataTable1.Columns[0].Unique = false;
				}
				catch(Exception )
				{
					MessageBox.Show("Номер элемента не является уникальным", "Ошибка",
						MessageBoxButtons.OK,  MessageBoxIcon.Warning);
					return 0;
				}
				// Проверка типов на правильность
				checkTypes();
				// Проверка на длину цепи
				if (dataSet1.Tables[0].Rows.Count<2)
				{
					MessageBox.Show("Модель должна содержать как минимум 2 элемента",
						"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return 0;
				}
				// Проверка: у каждого элемента должен быть определён тип
				for(int i=0;i<dataSet1.Tables[0].Rows.Count;i++)
				{
					DataRow dr = dataSet1.Tables[0].Rows[i];
					if (dr[1]==System.DBNull.Value)
					{
						MessageBox.Show("Не определен тип одного из элементов",
							"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return 0;
					}
				}
				// saveFileDialog1 has OverwritePrompt off, so an existing file is not refused
				// here; the next question decides whether to append to it or delete it first.
				if(saveFileDialog1.ShowDialog()==System.Windows.Forms.DialogResult.Cancel)
					return 0;

                // Records whether the target existed before this run, so that a failed run can
                // remove a file it created itself.
                bool wasfile = File.Exists(saveFileDialog1.FileName);
				if (wasfile) // файл с данным именем уже существовал
					if(MessageBox.Show("Добавить ли модель к уже имеющимся в файле моделям?"+'\r'+'\n'+
						"Да - добавить, Нет - переписать файл",
						"Вопрос", MessageBoxButtons.YesNo,  MessageBoxIcon.Question)
						==DialogResult.No) File.Delete(saveFileDialog1.FileName);
				
				string smodel="";
				for(int i=0;i<dataSet1.Tables[0].Rows.Count;i++)
				{
					DataRow dr = dataSet1.Tables[0].Rows[i];
					smodel = smodel + dr[0].ToString() + " " + dr[1].ToString()
						+ " " + dr[2].ToString() + " " + dr[3].ToString()
						+ " " + dr[4].ToString() + " " + dr[5].ToString()+'\r'+'\n';	
				}
				byte[] bytes = new byte[smodel.Length];
				for(int i=0;i<smodel.Length;i++)
					bytes[i] = Convert.ToByte(smodel[i]);
				File.WriteAllBytes(AppPath+"input.txt", bytes);
				
				Process myProcess = new Process();
				ProcessStartInfo myProcessInfo = new ProcessStartInfo();
				myProcessInfo.FileName = AppPath+"program.exe" ;
				myProcessInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
				// Here the generator receives the user's chosen file, which it creates or extends.
				myProcessInfo.Arguments = '"'+ saveFileDialog1.FileName +'"';
				myProcessInfo.WorkingDirectory = AppPath;
				myProcess.StartInfo = myProcessInfo;
				myProcess.Start();
				myProcess.WaitForExit();
				
				int l=myProcess.ExitCode;
				
				if(l==100) MessageBox.Show("Неправильный тип элемента", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==101) MessageBox.Show("Исток и сток элемента совпадают", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==102) MessageBox.Show("Цепь элементов несвязна, имеет разрывы или имеется узел, которому инцидентен лишь один элемент", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==103) MessageBox.Show("В цепи нет элементов типа E и C", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==200) MessageBox.Show("Ошибка закрытия файла", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==201) MessageBox.Show("Ошибка открытия файла", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==202) MessageBox.Show("Неправильный формат указанного файла AnyLogic", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if(l==203) MessageBox.Show("Неправильный формат входного файла", "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				
				if (File.Exists(AppPath+"temp.tmp")) File.Delete(AppPath+"temp.tmp");
				if (File.Exists(AppPath+"temp1.tmp")) File.Delete(AppPath+"temp1.tmp");
				if (File.Exists(AppPath+"temp2.tmp")) File.Delete(AppPath+"temp2.tmp");
				if (File.Exists(AppPath+"input.txt")) File.Delete(AppPath+"input.txt");
				
				// Only a file that did not exist before the run is deleted after a nonzero exit
				// code. A file the user chose to append to is left as the program left it.
				if (!wasfile && l!=0 && File.Exists(saveFileDialog1.FileName))
					File.Delete(saveFileDialog1.FileName);
				
				if (l==0) MessageBox.Show("Модель создана и добавлена в файл:"
											  +'\r'+'\n'+saveFileDialog1.FileName, "Выполнено",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				
			}
			catch (Exception E)
			{
				MessageBox.Show(E.Message.ToString(), "Ошибка",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			return 0;
		}
		// Загрузка файла
		private bool toSkip(char c)
		{
			// These four characters are the field separators that load accepts, so files written
			// by save (tabs, CRLF) and by hand with spaces both parse.
			return(c==' '||c=='\t'||c=='\n'||c=='\r');
		}		
		private bool load(string file_name)
		{
			FileStream fstr = null;
			try
			{
				fstr = File.OpenRead(file_name);
				string curString="";
				int l=0;
				object[] vals= new object[6];
				// Reads one byte at a time and casts it to a char, the reverse of the
				// byte-per-character writing in save.
				while(fstr.Position!=fstr.Length)
				{
					char c = (char) fstr.ReadByte();
					// A token is committed only when a separator follows it, and l counts fields 0
					// to 5 within a row. A separator that arrives while curString is empty is kept
					// as the start of the next token. The int and double conversions accept that
					// leading whitespace, but Convert.ToChar needs exactly one character, so two
					// separators before the type field make the conversion throw.
					if (toSkip(c) && curString!="")
					{
						if (l==0 || l==2 || l==3)
							vals[l]=Convert.ToInt32(curString);
						if (l==1)
							vals[l]=Convert.ToChar(curString); 
						if (l==4 || l==5)
							vals[l]=Convert.ToDouble(curString);
						// The sixth field completes a row. vals is reused for the next row, which
						// works because Rows.Add copies the values into the new row.
						if (l==5)
						{
							dataSet1.Tables[0].Rows.Add(vals);
							l=0;
						}
						else l++;
						curString="";
					}
					else curString=curString+c;
				}
				fstr.Close();
				return true;
			}
			catch(Exception)
			{
				// Any parse or read failure closes the file and returns false. Rows added before
				// the failure stay in the table, so the caller has to clear them.
				if (fstr != null) fstr.Close();
				return false;
			}
		}

        private void save(string file_name)
        {
            string modelstr = "";
            for (int i = 0; i < dataSet1.Tables[0].Rows.Count; i++)
            {
                DataRow dr = dataSet1.Tables[0].Rows[i];
                // Tabs separate the fields and CRLF ends each row, which load reads back. Types
                // are stored as their single character, and a null cell is written as an empty
                // string.
                modelstr = modelstr + dr[0].ToString() + '\t' + dr[1].ToString()
                    + '\t' + dr[2].ToString() + '\t' + dr[3].ToString()
                    + '\t' + dr[4].ToString() + '\t' + dr[5].ToString()+'\r'+'\n';
            }
            // A character that does not fit in one byte throws before the file is touched.
            byte[] bytes = new byte[modelstr.Length];
            for(int i=0;i<modelstr.Length;i++)
                bytes[i] = Convert.ToByte(modelstr[i]);
            File.WriteAllBytes(file_name, bytes);
        }
		private void button3_Click(object sender, System.EventArgs e)
		{
			proceed();
		}
		private void menuItem6_Click(object sender, System.EventArgs e)
		{
			proceed();
		}
		private void menuItem4_Click(object sender, System.EventArgs e)
		{
			// The save prompt appears only when the table has rows and Changed is set.
			if(dataSet1.Tables[0].Rows.Count>0) {
				if(Changed) {
					// Возможность сохранения модели при выходе из программы
					if(MessageBox.Show("Сохранить текущую схему?",
						"Сохранение", MessageBoxButtons.YesNo, MessageBoxIcon.Question)==DialogResult.Yes)
						SaveProcedure();
				}
			}
			// The process ends here whatever SaveProcedure did, including when the user cancelled
			// its dialog.
			System.Environment.Exit(0);
		}

		// Ctrl+X is the shortcut of Exit, but while a cell of the table is being edited it cuts
		// the cell's text instead.
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// The focused window's handle identifies the grid's text box. IsInEditOrNavigateMode
			// is false while text is being edited, and returning false then skips the menu
			// shortcut, so the key reaches the box.
			DataGridTextBox cell = Control.FromHandle(msg.HWnd) as DataGridTextBox;
			if (keyData == (Keys.Control | Keys.X) && cell != null && !cell.IsInEditOrNavigateMode)
				return false;
			return base.ProcessCmdKey(ref msg, keyData);
		}

		// Запросить проверку модели
		private void menuItem5_Click(object sender, System.EventArgs e)
		{
			check();
		}

		// Проверка типа
		private bool checkTypes()
		{
			bool typesCorrect=true;
			// Accepts e, c, r, l and i in either case. Any other value is cleared to DBNull, and
			// both a cleared value and an already empty value make the result false.
			for(int n=0;n<dataSet1.Tables[0].Rows.Count;n++)
			{
				DataRow dr = dataSet1.Tables[0].Rows[n];
				if (dr[1]==System.DBNull.Value) typesCorrect=false;
				// Если тип элемента выставлен неправильно, то обнуляем тип этого элемента
				if (dr[1]!=System.DBNull.Value && (dr[1].ToString()!="e" && dr[1].ToString()!="c"
					 && dr[1].ToString()!="r" && dr[1].ToString()!="l" && dr[1].ToString()!="i"
					 && dr[1].ToString()!="E" && dr[1].ToString()!="C" && dr[1].ToString()!="R"
					 && dr[1].ToString()!="L" && dr[1].ToString()!="I"))
				{
					// For example, a type of 'x' becomes DBNull here, so the row shows an empty
					// type and saving reports an error until it is filled in.
					dr[1]=System.DBNull.Value;
					typesCorrect=false;
				}
			}

			return typesCorrect;
		}

		private void SaveProcedure()
		{
			// When the table is empty or unchanged nothing is written, but the caption is still
			// refreshed below.
			if (dataSet1.Tables[0].Rows.Count>0 && Changed)
			{
				// Если все типы - правильные, можно сохранять
				if (checkTypes())
				{
					// Если схема ещё не была сохранена
					if (CurrentFileName[0]=='[')
					{
						// То вызывается стандартный диалог "Сохранить как"
						if (saveDlg.ShowDialog()==DialogResult.OK)
						{
							// If the dialog is cancelled, Changed stays set and CurrentFileName
							// keeps the placeholder, so the next save asks again.
							save(saveDlg.FileName);
							Changed=false;
							CurrentFileName=saveDlg.FileName;
						}
					}
					else
					{
						// Иначе сразу выполняется сохранение
						save(CurrentFileName);
						Changed=false;
					}
				}
				else
				{
					MessageBox.Show("Неправильно указан тип элемента", "Ошибка", 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			// Обновление заголовка таблицы
			RefreshTableCaption();
		}
		// Сохранить
		private void menuItem10_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Errors raised by save, such as a character that does not fit in one byte, end up
				// in this message box.
				SaveProcedure();
			}
			catch(Exception E)
			{
				MessageBox.Show(E.Message.ToString(), "Ошибка", 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			}

		// Открыть
		private void menuItem9_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Если текущая схема имеет какие-нибудь элементы,
				// необходимо сохранить её в случае открытия файла
				if(dataSet1.Tables[0].Rows.Count>0)
				{
					// The offer to save depends only on the table having rows, not on Changed, and
					// SaveProcedure itself skips the write when Changed is false.
					if(MessageBox.Show("Сохранить текущую схему?",
						"Сохранение", MessageBoxButtons.YesNo, MessageBoxIcon.Question)==DialogResult.Yes)
						SaveProcedure();
				}
				// Вызов стандартного диалога "Открыть_файл"
				if(openDlg.ShowDialog()==DialogResult.OK)
				{
					// Вначале сохраняем текущее содержимое таблицы на случай неправильного открытия файла
					DataTable backup = dataSet1.Tables[0].Copy();
					// А теперь очищаем таблицу
					while (dataSet1.Tables[0].Rows.Count>0) dataSet1.Tables[0].Rows[0].Delete();
					// А теперь добавляем данные в таблицу
					if(load(openDlg.FileName))
					{
						// Если в файле были корректные данные о потоковой схеме, то обновляем переменную CurrentFileName
						CurrentFileName=openDlg.FileName;
						// Изменения сбрасываем
						Changed=false;						
					}
					else
					{
						// Иначе - откатываем к старой модели
						while (dataSet1.Tables[0].Rows.Count>0) dataSet1.Tables[0].Rows[0].Delete();
						// Restoring the backup fires Row_Changed for each row, so Changed ends up
						// set and the caption gets its '*'.
						foreach (DataRow dr in backup.Rows) dataSet1.Tables[0].Rows.Add(dr.ItemArray);
						MessageBox.Show("Неправильный формат входного файла", "Ошибка",
							MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
				// Обновление названия таблицы
				RefreshTableCaption();
			}
			catch(Exception E)
			{
				MessageBox.Show(E.Message.ToString(), "Ошибка", 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void menuItem12_Click(object sender, System.EventArgs e)
		{
			// While no file has been saved, Save As behaves like Save. SaveProcedure then writes
			// nothing if the table is empty or unchanged.
			try
			{
				// Если схема ещё не сохранялась, вызывается обычное сохранение
				if (CurrentFileName[0]=='[')
					SaveProcedure();
				else
					// В противном случае - вызывается диалог сохранения
					if (checkTypes())
				{
					if (saveDlg.ShowDialog()==DialogResult.OK)
					{
						// CurrentFileName takes the new path before the write, so the caption
						// shows the new name once RefreshTableCaption runs.
						CurrentFileName=saveDlg.FileName;
						save(CurrentFileName);
						Changed=false;
					}
				}
					else     // Если типы элементов заданы неправильно, выводится сообщение об ошибке
					MessageBox.Show("Неправильно указан тип элемента", "Ошибка", 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				// Обновление названия таблицы
				RefreshTableCaption();
			}
			catch(Exception E)
			{
				MessageBox.Show(E.Message.ToString(), "Ошибка", 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Если схема уже сохранялась или таблица не пустая, то выводится диалог сохранения схемы
				if (CurrentFileName!="[схема не сохранена]" || dataSet1.Tables[0].Rows.Count!=0)
					if(MessageBox.Show("Сохранить текущую схему?",
						"Сохранение", MessageBoxButtons.YesNo, MessageBoxIcon.Question)==DialogResult.Yes)
						SaveProcedure();
				// После сохранения - очистка таблицы
				while (dataSet1.Tables[0].Rows.Count>0) dataSet1.Tables[0].Rows[0].Delete();
				// Обновление названия таблицы
				CurrentFileName="[схема не сохранена]";
				// и сброс изменений
				Changed=false;
				RefreshTableCaption();
			}
			catch(Exception E)
			{
				MessageBox.Show(E.Message.ToString(), "Ошибка", 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		// Вызов справки
		private void menuItem8_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The shell opens the HTML file with whatever program is registered for it, and
				// failures such as a missing file are shown below.
				Process.Start(AppPath + "help.html");
			}
			catch(Exception E)
			{
				MessageBox.Show(E.Message.ToString(), "Ошибка", 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		// О программе
		private void menuItem11_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show("Генератор потоковых схем для AnyLogic"+'\r'+'\n'
				+ "Версия 1.0 (18 декабря 2005 г.)"+'\r'+'\n'
				+ "Seltatro А.А."+'\r'+'\n'
				+ "Ralvalia государственный университет"+'\r'+'\n'
				+ "Кафедра информационных технологий и систем",
				"О программе", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}
}
