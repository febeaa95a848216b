-- Orders and their itemz
CREATE TABLE order_items (Id INT NOT NULL, Quantity INT NOT NULL);
GO
select Id, Quantity FROM order_items WHERE Quantity > 1;
