/// <summary>
/// Request body that names a book by BookId and optional BookName.
/// </summary>
public class GetUsersBooksRequest
{
    public long BookId { get; set; }

    public string? BookName { get; set; }
}
