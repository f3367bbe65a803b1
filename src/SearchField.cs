/*
 * Describes one search criterion: a field name, a value to compare against, and a comparison
 * operator taken from OperatorValue.
 */
namespace Sage.STO.WebServices.DataObjects
{
	public enum OperatorValue
	{
		Equals,
		NotEquals,
		GreaterThanEquals,
		LessThanEquals,
		Begins,
		Contains
	}

	/// <summary>
	/// The search field entity
	/// </summary>
	public class SearchField
	{
		string _fieldName;
		string _value;
		/// <summary>
		/// When never set, the operator is Equals, because that is the enum's first member and its
		/// default value.
		/// </summary>
		OperatorValue _operator;

		public string Name
		{
			get
			{
				return _fieldName;
			}
			set
			{
				this._fieldName = value;
			}
		}
		public string Value
		{
			get
			{
				return _value;
			}
			set
			{
				this._value = value;
			}
		}
		public OperatorValue Operator
		{
			get
			{
				return _operator;
			}
			set
			{
				this._operator = value;
			}
		}

	}
}
