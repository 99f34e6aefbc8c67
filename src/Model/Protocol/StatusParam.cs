using System.Collections.Generic;
using System.ComponentModel;

namespace HyperDeck.Model.Protocol
{
	public class StatusParam : INotifyPropertyChanged
	{
		private List<ResponseCodes> codes;
		private string name;
		private string parameter;
		private string value;
		public delegate void ChangeHandler(StatusParam m);
		public event ChangeHandler OnChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Load value,name and parameter
		/// </summary>
		/// <param name="name">name of status parameter</param>
		/// <param name="parameter">parameter of the hyperdeck command set</param>
		/// <param name="codes">the return codes associated with the identifier</param>
		public StatusParam(string name, string parameter, List<ResponseCodes> codes = null)
		{
			this.name = name;
			this.parameter = parameter;
			// Value starts as an empty string, never null.
			this.value = "";
			// Codes stays null when none are given.
			this.codes = codes;
		}

		public string Name { get { return this.name; } }
		public string Parameter { get { return this.parameter; } }
		public string Value
		{
			get { return this.value; }
			set
			{
				// There is no equality check, so setting the same value still raises both events.
				// OnChanged fires before PropertyChanged.
				this.value = value;

				if (OnChanged != null)
					OnChanged(this);

				this.OnPropertyChanged("Value");
			}
		}

		public List<ResponseCodes> Codes { get { return this.codes; } }

		/// <summary>
		/// Propety changed holder
		/// </summary>
		/// <param name="name">name of changed component</param>
		private void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

	}

}
