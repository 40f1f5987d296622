-- Tables of the card sender. Runs as it is on SQL Server and on SQLite.
CREATE TABLE adaptive_card_queue (
    request_id NVARCHAR(64) NOT NULL PRIMARY KEY,
    status NVARCHAR(1) NULL,
    message NVARCHAR(1000) NULL
);

CREATE TABLE adaptive_card_subject (
    mail_subject NVARCHAR(200) NOT NULL PRIMARY KEY,
    card_name NVARCHAR(100) NOT NULL,
    component_name NVARCHAR(100) NOT NULL
);

CREATE TABLE adaptive_card_employee (
    ou_id NVARCHAR(20) NOT NULL,
    employee_no NVARCHAR(40) NOT NULL,
    mail_id NVARCHAR(200) NOT NULL,
    user_name NVARCHAR(100) NULL
);

CREATE TABLE adaptive_card_customer (
    ou_id NVARCHAR(20) NOT NULL,
    customer_id NVARCHAR(40) NOT NULL,
    mail_id NVARCHAR(200) NOT NULL,
    customer_name NVARCHAR(100) NULL
);

CREATE TABLE adaptive_card_component (
    ou_id NVARCHAR(20) NOT NULL,
    user_name NVARCHAR(100) NOT NULL,
    component_name NVARCHAR(100) NOT NULL
);

-- The subjects that the card sender serves (lower case: it compares the lower-cased mail subject).
INSERT INTO adaptive_card_subject (mail_subject, card_name, component_name) VALUES
    ('time sheet', 'time sheet', 'timesheetbooking'),
    ('customer request', 'customer request', 'customerrequest'),
    ('create part', 'create part', 'part'),
    ('approve time sheet', 'apprejtimesheet', 'timesheetauthorization'),
    ('expense invoice', 'expense invoice', 'expense_invoice'),
    ('order based invoice', 'order based invoice', 'order_invoice'),
    ('material request', 'material request', 'materialrequest');
