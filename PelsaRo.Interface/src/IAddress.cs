/// <summary>
/// A postal address held as six settable strings, flat to postcode.
/// </summary>
public interface IAddress
{
    string FlatNumOrBuildingName { get; set; }
    string NumberAndStreet { get; set; }
    string Village { get; set; }
    string Town { get; set; }
    string County { get; set; }
    string Postcode { get; set; }
}
