-- Sample procedures for the xSQL example: one of each kind
CREATE PROCEDURE CustomersIn (@City String) AS SELECT Id, Name, Balance FROM Customers WHERE City = @City ORDER BY Name

CREATE PROCEDURE CountCustomers () AS SELECT COUNT(*) FROM Customers

CREATE PROCEDURE AddCustomer (@Id Int32, @Name String, @City String) AS INSERT INTO Customers (Id, Name, City, Balance, Joined) VALUES(@Id, @Name, @City, 0, '2007-01-01')

CREATE PROCEDURE SetBalance (@Id Int32, @Balance Double) AS UPDATE Customers SET Balance = @Balance WHERE Id = @Id

CREATE PROCEDURE RemoveCustomer (@Id Int32) AS DELETE FROM Customers WHERE Id = @Id

CREATE PROCEDURE MakeArchive () AS CREATE FILE "Archive" WITH "Customers"

-- This one names a table that the database does not have
CREATE PROCEDURE AllOrders () AS SELECT * FROM Orders
