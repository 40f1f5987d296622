-- Site data for runs and tests on the SQL Server stand-in: organisation unit 10.
INSERT INTO adaptive_card_employee (ou_id, employee_no, mail_id, user_name) VALUES
    ('10', 'E1001', 'ana@contoso.test', 'ana'),
    ('10', 'E1002', 'ben@contoso.test', NULL);

INSERT INTO adaptive_card_customer (ou_id, customer_id, mail_id, customer_name) VALUES
    ('10', 'C100', 'carl@customer.test', 'carl');

INSERT INTO adaptive_card_component (ou_id, user_name, component_name) VALUES
    ('10', 'ana', 'timesheetbooking'),
    ('10', 'ana', 'timesheetauthorization'),
    ('10', 'ana', 'part'),
    ('10', 'ana', 'materialrequest'),
    ('10', 'carl', 'customerrequest');

INSERT INTO adaptive_card_queue (request_id, status, message) VALUES
    ('REQ-0001', 'P', NULL),
    ('REQ-0002', 'P', NULL);
