-- A query with a syntax error
SELECT Id FROM Orders WHERE;
